/*
 * Lets an operator choose, from the catalog of cash registers (cajas), the one this computer works
 * as, and saves that choice through the FuentesElegirCaja sources it is given. The catalog is read
 * off the UI thread. ContextoCajaRegla judges each caja into a ready flag and a reason, and the
 * focused grid row decides which buttons are enabled and what the detail label says. Assigning,
 * creating a caja and correcting its record all go through Autorizar. In AntesDelLogin mode it
 * checks the typed credentials, including the lockout. In Sesion mode it takes the open session.
 * _tabla and _porId are rebuilt together on each MostrarCajas call and must stay in step.
 */
using DevExpress.XtraEditors;
using DevExpress.XtraGrid;
using DevExpress.XtraGrid.Columns;
using DevExpress.XtraGrid.Views.Base;
using DevExpress.XtraGrid.Views.Grid;
using IxriZo.Cajas;
using IxriZo.Core.Configuracion;
using IxriZo.Helpers;
using Microsoft.Data.SqlClient;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace IxriZo.Configuracion
{
    // Ventana para asignar a esta computadora la caja con la que trabaja: se muestran las cajas del
    // catálogo con su tienda y se marcan las que no se pueden asignar, con lo que les falta. La
    // asignación la autoriza un usuario con permiso de configuración del sistema (FUNC_CFG_SISTEMA; el
    // administrador pasa siempre). Corre antes de entrar (credenciales) o con sesión ya abierta. Desde
    // aquí también se puede dar de alta una caja nueva o corregir la ficha de una caja incompleta.
    internal sealed class FrmElegirCaja : XtraForm
    {
        /// <summary>
        /// Appended by MotivoNoLista to the missing-store and missing-warehouse reasons, so the
        /// operator learns where the record gets fixed.
        /// </summary>
        internal const string CaminoFicha = "Complete la tienda y el almacén en Catálogos → Cajas.";

        /// <summary>
        /// Explains the refusal to create a caja while this computer runs against the store's local
        /// server: the new caja would not exist in the main database.
        /// </summary>
        internal const string MensajeAltaSinBasePrincipal =
            "La caja se da de alta con conexión a la base principal. Esta computadora trabaja ahora contra el servidor local de la tienda "
            + "porque la base principal no responde; una caja dada de alta aquí no existiría allá. Asigne una caja que ya exista, "
            + "o dé de alta la caja cuando vuelva la conexión.";

        /// <summary>
        /// Same situation as the creation message, for correcting a record: the change made locally
        /// would not reach the main database.
        /// </summary>
        internal const string MensajeCorregirSinBasePrincipal =
            "La ficha de la caja se corrige con conexión a la base principal. Esta computadora trabaja ahora contra el servidor local de la tienda "
            + "porque la base principal no responde; una corrección hecha aquí no llegaría allá. Corrija la ficha cuando vuelva la conexión, "
            + "o asigne una caja que ya esté lista.";

        /// <summary>
        /// Decides whether the credentials panel is shown. It also decides whether Autorizar reads
        /// the text boxes or the open session.
        /// </summary>
        private readonly ModoEleccionCaja _modo;
        /// <summary>
        /// Every data read, save, permission check and side dialog goes through these sources. The
        /// internal constructor accepts them ready-made, so the form can be driven without a live
        /// database.
        /// </summary>
        private readonly FuentesElegirCaja _f;
        /// <summary>
        /// The grid's DataSource. Its columns IdCaja, Caja, Tienda, Situacion and Lista are filled
        /// positionally by MostrarCajas.
        /// </summary>
        private readonly DataTable _tabla = NuevaTabla();
        /// <summary>
        /// Maps IdCaja back to the full catalog entry for the focused row. Its keys also serve as
        /// the "before" snapshot that alta and correction use to detect newly created cajas.
        /// </summary>
        private readonly Dictionary<int, CajaDelCatalogo> _porId = new Dictionary<int, CajaDelCatalogo>();
        /// <summary>
        /// Stays null when CajaActual throws during Load. No row then gets the "assigned to this
        /// computer" mark.
        /// </summary>
        private int? _cajaActual; // la caja que usa esta computadora al abrir la ventana (para marcarla)

        private IContainer components;
        private TableLayoutPanel tlpCuerpo;
        private LabelControl lblInfo;
        private GridControl gridCajas;
        private GridView gvCajas;
        private GridColumn colCaja;
        private GridColumn colTienda;
        private GridColumn colSituacion;
        private LabelControl lblDetalle;
        private TableLayoutPanel tlpCredenciales;
        private LabelControl lblCredenciales;
        private LabelControl lblUsuario;
        private TextEdit txtUsuario;
        private LabelControl lblPassword;
        private TextEdit txtPassword;
        private LabelControl lblError;
        private FlowLayoutPanel pnlBotones;
        private SimpleButton btnCancelar;
        private SimpleButton btnAsignar;
        private SimpleButton btnAlta;
        private SimpleButton btnCorregir;
        private SimpleButton btnActualizar;

        /// <summary>
        /// Parameterless constructor for the designer and default use: before-login mode, with
        /// sources built from DeLaBase(null).
        /// </summary>
        public FrmElegirCaja() : this(ModoEleccionCaja.AntesDelLogin, FuentesElegirCaja.DeLaBase(null)) { }

        internal FrmElegirCaja(ModoEleccionCaja modo, FuentesElegirCaja fuentes)
        {
            _modo = modo;
            // The null check runs before InitializeComponent, and ConfigurarUi reads _f.Equipo, so
            // the sources must exist before any control is configured.
            _f = fuentes ?? throw new ArgumentNullException(nameof(fuentes));
            InitializeComponent();
            ConfigurarUi();
        }

        // Abre la ventana y le asigna la caja a esta computadora. Devuelve true si la asignación se
        // guardó.
        internal static bool Elegir(IWin32Window owner, ModoEleccionCaja modo, string cadenaConexion = null)
            => Elegir(owner, modo, FuentesElegirCaja.DeLaBase(cadenaConexion));

        // Igual que arriba, con las fuentes ya armadas. Con sesión abierta, primero se comprueba el
        // permiso de la sesión.
        internal static bool Elegir(IWin32Window owner, ModoEleccionCaja modo, FuentesElegirCaja fuentes)
        {
            // In session mode the permission check runs before the form is built. A denied
            // permission returns false without showing any window.
            if (modo == ModoEleccionCaja.Sesion && !fuentes.PermisoSesion(owner)) return false;
            // The form is disposed after the modal closes. The result is true only for
            // DialogResult.OK, which BtnAsignar_Click sets only when IntentarAsignar returns true.
            using (var f = new FrmElegirCaja(modo, fuentes))
                return f.ShowDialog(owner) == DialogResult.OK;
        }

        private void ConfigurarUi()
        {
            // Replaces the designer's placeholder text so the computer name from _f.Equipo appears
            // in the instructions.
            lblInfo.Text = "Elija la caja con la que trabaja esta computadora (" + _f.Equipo + "). "
                         + "La tienda y el almacén salen de la ficha de la caja; si alguna está incompleta, se indica qué le falta.";
            lblInfo.Appearance.ForeColor = IxriZo.Ventas.TemaTouch.Texto;
            lblDetalle.Appearance.ForeColor = IxriZo.Ventas.TemaTouch.Texto;
            lblError.Appearance.ForeColor = IxriZo.Helpers.ColorSemantico.Malo;
            // Starts with the error label hidden: Error with an empty text clears it and sets
            // Visible to false.
            Error(string.Empty);

            // Credentials are only typed before login. With a session open, Autorizar never reads
            // these boxes.
            tlpCredenciales.Visible = (_modo == ModoEleccionCaja.AntesDelLogin);
            // Binding happens once. The rows are added later by MostrarCajas after the catalog is
            // read.
            gridCajas.DataSource = _tabla;
        }

        /// <summary>
        /// Async void is acceptable here because this is an event handler. A failure reading the
        /// current caja is swallowed, so the list still loads, just without the assigned mark.
        /// </summary>
        private async void FrmElegirCaja_Load(object sender, EventArgs e)
        {
            try { _cajaActual = _f.CajaActual(); }
            catch { _cajaActual = null; }
            // No explicit choice is passed, so focus falls back to the current caja or the first
            // ready one.
            await CargarAsync(seleccionar: null);
        }

        // Lee el catálogo en un hilo: si la base no responde, la ventana se queda dando un mensaje
        // claro en vez de colgarse con un reloj de arena.
        private async Task CargarAsync(int? seleccionar)
        {
            // Asignar and Actualizar are disabled while reading, so no assignment runs against a
            // stale list and no second load overlaps this one.
            lblDetalle.Text = "Leyendo el catálogo de cajas…";
            btnAsignar.Enabled = false;
            btnActualizar.Enabled = false;
            IReadOnlyList<CajaDelCatalogo> cajas;
            // Listar runs on a pool thread. Any exception is logged and turned into null, which
            // MostrarCajas shows as a read failure rather than an empty catalog.
            try { cajas = await Task.Run(() => _f.Listar()); }
            catch (Exception ex) { AppLogger.Warn("[" + nameof(FrmElegirCaja) + "] " + ex.Message); cajas = null; }
            // The window may have closed during the await. Touching its controls after disposal
            // would throw, so the method stops here.
            if (IsDisposed) return;
            // Actualizar comes back even after a failure so the operator can retry. Asignar is
            // left for MostrarCajas and ActualizarBotones to decide.
            btnActualizar.Enabled = true;
            MostrarCajas(cajas, seleccionar);
        }

        // Pinta las cajas del catálogo, con su tienda y marcando las que no se pueden asignar (y por
        // qué). seleccionar, si trae una caja de la lista, la deja enfocada: así al cerrar el alta, la
        // caja recién dada de alta queda marcada.
        internal void MostrarCajas(IReadOnlyList<CajaDelCatalogo> cajas, int? seleccionar = null)
        {
            // Table and dictionary are cleared together so that a grid row's IdCaja always
            // resolves through _porId.
            _tabla.Rows.Clear();
            _porId.Clear();
            // Null means the catalog could not be read. This is distinct from an empty list, which
            // reaches the "no active cajas" message further down.
            if (cajas == null)
            {
                lblDetalle.Text = "No fue posible leer el catálogo de cajas. Verifique la conexión con la base de datos y presione «Actualizar lista».";
                ActualizarBotones(null);
                return;
            }
            foreach (var c in cajas)
            {
                // For a duplicate IdCaja the first entry wins and later ones are not shown.
                if (_porId.ContainsKey(c.IdCaja)) continue;
                _porId[c.IdCaja] = c;
                string motivo = MotivoNoLista(c);
                // A ready caja shows "Lista", or the assigned-here mark if it is the current caja.
                // A caja that is not ready shows its reason from MotivoNoLista.
                string situacion = motivo == null
                    ? (c.IdCaja == _cajaActual ? "Lista · es la caja asignada a esta computadora" : "Lista")
                    : motivo;
                // For a ready caja that is also the current one and has an AvisoLista, the cell
                // reads "Lista · es la caja asignada a esta computadora · su almacén es de otra
                // tienda (permitido)".
                if (motivo == null && AvisoLista(c) != null) situacion += " · su almacén es de otra tienda (permitido)";
                // The values go in the column order of NuevaTabla. Lista is true exactly when
                // MotivoNoLista returned null, and a blank store shows "(sin tienda)".
                _tabla.Rows.Add(c.IdCaja, c.Nombre,
                    string.IsNullOrWhiteSpace(c.Tienda) ? "(sin tienda)" : c.Tienda.Trim(), situacion, motivo == null);
            }
            int listas = _tabla.Rows.Cast<DataRow>().Count(r => (bool)r["Lista"]);
            // Focus priority is the requested id if listed, else the current caja if listed, else
            // the first ready row in catalog order, else none. Example: seleccionar 7 not listed
            // and _cajaActual 3 listed gives 3.
            int? enfocar = seleccionar.HasValue && _porId.ContainsKey(seleccionar.Value) ? seleccionar
                         : _cajaActual.HasValue && _porId.ContainsKey(_cajaActual.Value) ? _cajaActual
                         : _tabla.Rows.Cast<DataRow>().Where(r => (bool)r["Lista"]).Select(r => (int?)r["IdCaja"])
                                 .FirstOrDefault();
            // Seleccionar also refreshes buttons and detail. With nothing to focus, everything is
            // disabled through ActualizarBotones(null).
            if (enfocar.HasValue) Seleccionar(enfocar.Value);
            else ActualizarBotones(null);
            // Overrides the detail text only when no row is ready, telling an empty catalog apart
            // from a catalog whose cajas are all incomplete.
            if (listas == 0)
                lblDetalle.Text = _tabla.Rows.Count == 0
                    ? "No hay cajas activas en el catálogo. Dé de alta una caja con su tienda y su almacén con «Dar de alta una caja…»."
                    : "Ninguna caja está lista para asignarse: a todas les falta la tienda o el almacén, o su almacén es de otra tienda. "
                      + "Complete la tienda y el almacén en Catálogos → Cajas. También puede dar de alta una caja nueva con «Dar de alta una caja…».";
        }

        // Enfoca la caja con ese id si está en la lista.
        internal bool Seleccionar(int idCaja)
        {
            // Walks the grid's row handles, not the DataTable. GetDataRow maps each handle back to
            // its DataRow.
            for (int i = 0; i < gvCajas.RowCount; i++)
            {
                var r = gvCajas.GetDataRow(i);
                // ActualizarBotones is called directly so the buttons and detail follow even if
                // the focused handle did not change and no change event fires.
                if (r != null && (int)r["IdCaja"] == idCaja) { gvCajas.FocusedRowHandle = i; ActualizarBotones(r); return true; }
            }
            return false;
        }

        // Caja enfocada en el catálogo, o null si ninguna fila está enfocada.
        internal CajaDelCatalogo CajaEnfocada
        {
            get
            {
                // An invalid or empty focused handle gives a null DataRow, and with it a null
                // result.
                var r = gvCajas.GetDataRow(gvCajas.FocusedRowHandle);
                // Also null when the row's id is missing from _porId.
                return r != null && _porId.TryGetValue((int)r["IdCaja"], out var c) ? c : null;
            }
        }

        // Estado del control para validadores y pruebas.
        internal bool AsignarHabilitado => btnAsignar.Enabled;
        /// <summary>
        /// Detail and error texts are exposed read-only alongside AsignarHabilitado.
        /// </summary>
        internal string TextoDetalle => lblDetalle.Text;
        internal string TextoError => lblError.Text;

        /// <summary>
        /// Centralizes the error label: null counts as empty, and the label is visible only while
        /// it has text, so Error(string.Empty) clears and hides it.
        /// </summary>
        private void Error(string texto)
        {
            lblError.Text = texto ?? string.Empty;
            lblError.Visible = lblError.Text.Length > 0;
        }

        // Controles de la ventana expuestos para quien la usa desde fuera.
        internal Control PanelCredenciales => tlpCredenciales;
        /// <summary>
        /// Exposed so outside code can check or drive the creation button, as with
        /// PanelCredenciales.
        /// </summary>
        internal Control BotonAlta => btnAlta;

        /// <summary>
        /// Prefills the credential boxes. Autorizar reads them only in AntesDelLogin mode.
        /// </summary>
        internal void Credenciales(string usuario, string password)
        {
            txtUsuario.Text = usuario;
            txtPassword.Text = password;
        }

        // El enlace a la ficha solo aplica a una caja que no está lista y cuya ficha se puede corregir.
        private void ActualizarBotones(DataRow r)
        {
            // With no row, nothing can be assigned and the correction button is hidden.
            if (r == null) { btnAsignar.Enabled = false; btnCorregir.Visible = false; return; }
            bool lista = (bool)r["Lista"];
            // Asignar follows the row's Lista flag, the same value MostrarCajas derived from
            // MotivoNoLista.
            btnAsignar.Enabled = lista;
            // The caja may stay null if the id is not in _porId. The checks below guard for that.
            _porId.TryGetValue((int)r["IdCaja"], out var caja);
            // La condición de visibilidad es la misma de Corregible, para no abrir la ficha de una caja
            // que no tiene nada que corregir.
            bool corregible = !lista && caja != null && Corregible(caja);
            // Visible and Enabled are set together, so a hidden button can never be pressed
            // through the keyboard.
            btnCorregir.Visible = corregible;
            btnCorregir.Enabled = corregible;
            // Lista también puede llevar aviso: su almacén es de otra tienda. Se dice aquí, aunque la
            // caja se pueda asignar.
            string aviso = lista && caja != null ? AvisoLista(caja) : null;
            // Example for a ready row: "Caja 1 — Centro: lista para asignarse a esta computadora."
            // A row that is not ready repeats its Situacion text and offers «Corregir la ficha…»
            // when correctable.
            lblDetalle.Text = lista
                ? $"{r["Caja"]} — {r["Tienda"]}: lista para asignarse a esta computadora." + (aviso != null ? " " + aviso : string.Empty)
                : $"{r["Caja"]} no se puede asignar: {r["Situacion"]}" + (corregible ? " Puede completarla aquí con «Corregir la ficha…»." : string.Empty);
        }

        /// <summary>
        /// Every focus change re-derives the buttons and detail text from the newly focused row.
        /// </summary>
        private void GvCajas_FocusedRowChanged(object sender, FocusedRowChangedEventArgs e)
            => ActualizarBotones(gvCajas.GetDataRow(e.FocusedRowHandle));

        /// <summary>
        /// Paints each cell. Rows that are not ready are dimmed first; the Situacion cell then
        /// overrides both colors with a soft good or alert tint.
        /// </summary>
        private void GvCajas_RowCellStyle(object sender, RowCellStyleEventArgs e)
        {
            var r = gvCajas.GetDataRow(e.RowHandle);
            if (r == null) return;
            bool lista = (bool)r["Lista"];
            if (!lista) e.Appearance.ForeColor = IxriZo.Ventas.TemaTouch.TextoTenue;
            if (e.Column == colSituacion)
            {
                var (fondo, texto) = ColorSemantico.Suave(lista ? ColorSemantico.Bueno : ColorSemantico.Alerta);
                e.Appearance.BackColor = fondo;
                e.Appearance.ForeColor = texto;
            }
        }

        private void GridCajas_DoubleClick(object sender, EventArgs e)
        {
            // Double-click uses the same gate as the button, so it cannot assign a caja that is
            // not ready.
            if (btnAsignar.Enabled) BtnAsignar_Click(sender, e);
        }

        private void BtnAsignar_Click(object sender, EventArgs e)
        {
            // Setting DialogResult to OK closes the modal, and Elegir then returns true. A failure
            // leaves the window open with the message in lblError.
            if (IntentarAsignar()) DialogResult = DialogResult.OK;
        }

        /// <summary>
        /// Reloads while keeping focus on the same caja id, when that caja is still listed.
        /// </summary>
        private async void BtnActualizar_Click(object sender, EventArgs e)
            => await CargarAsync(seleccionar: CajaEnfocada?.IdCaja);

        // ---------------- alta de cajas ----------------

        private void BtnAlta_Click(object sender, EventArgs e) => AbrirAltaYDetectar();

        // Autoriza el uso del selector. Devuelve (quien, usuario que autoriza, id del usuario) o null si
        // no se puede autorizar; en ese caso ya dejó el mensaje en lblError.
        private (string quien, UsuarioActual autoriza, int? idUsuario)? Autorizar()
        {
            // Clears any earlier message first, so only the outcome of this attempt is shown.
            Error(string.Empty);
            // With a session open there is no credential check. The autoriza element is null, and
            // callers only use it in AntesDelLogin mode.
            if (_modo == ModoEleccionCaja.Sesion)
                return (_f.QuienSesion(), null, _f.IdUsuarioSesion());

            // The user name is trimmed but the password is used as typed.
            string usuario = txtUsuario.Text?.Trim() ?? string.Empty;
            // When data is missing, the FaltanDatos message is shown and focus moves to the first
            // empty box: user before password.
            if (usuario.Length == 0 || string.IsNullOrEmpty(txtPassword.Text))
            {
                Error(MensajeCredencial(EstadoCredencial.FaltanDatos, usuario, null));
                (usuario.Length == 0 ? (Control)txtUsuario : txtPassword).Focus();
                return null;
            }
            // Cuenta bloqueada: avisa y no intenta la contraseña. Si se puede ofrecer, un supervisor con
            // permiso para desbloquear usuarios levanta el bloqueo aquí mismo; si no, el aviso dice
            // cuánto esperar.
            if (IxriZo.Security.BloqueoIntentosLogin.EstaBloqueado(usuario, out int mins))
            {
                // Decides whether a supervisor may lift the lock here. Any failure is logged and
                // answered with "no".
                bool desbloqueo;
                try { desbloqueo = _f.DesbloqueoDisponible(); } // un consultor que truene estrecha, no ensancha
                catch (Exception ex)
                {
                    // Si no se puede decidir, no se ofrece el supervisor; el motivo queda en la bitácora.
                    AppLogger.Warn($"[{nameof(FrmElegirCaja)}] no se pudo decidir si se ofrece el supervisor", ex);
                    desbloqueo = false;
                }
                // Without the supervisor option, the message only tells how many minutes to wait.
                if (!desbloqueo) { Error(MensajeBloqueadoSinSupervisor(usuario, mins)); return null; }

                // Returns the supervisor's id, or null when the supervisor cancels or is not
                // authorized.
                int? aut = _f.DesbloquearConSupervisor(this, usuario, mins);
                if (aut == null) { Error(MensajeBloqueado(usuario, mins)); return null; } // canceló o no es supervisor
                // Clears the lockout counter and then falls through to the normal password check.
                // Lifting the lock does not authorize the user by itself.
                IxriZo.Security.BloqueoIntentosLogin.Limpiar(usuario);
                AppLogger.Info($"[{nameof(FrmElegirCaja)}] Bloqueo de '{usuario}' levantado por el supervisor Id={aut}");
                // sigue al login normal con la cuenta ya sin bloqueo
            }

            // Esta ventana es identificación POR USUARIO.
            var r = _f.Identificar(usuario, txtPassword.Text);
            // A wrong password records the failure in the lockout counter and in the attempt log.
            // The message then gives either the lock notice or the remaining attempts, and the
            // password box is emptied.
            if (r.Estado == EstadoCredencial.Incorrecta)
            {
                // Returns the running attempt count, whether this failure just locked the account,
                // and how many attempts remain.
                var (intentos, bloqueado, restantes) = IxriZo.Security.BloqueoIntentosLogin.RegistrarFallo(usuario);
                _f.RegistrarIntentoFallido(usuario, $"Selector de caja: usuario o contraseña inválidos — intento #{intentos}");
                Error(MensajeCredencial(r.Estado, usuario, r.Detalle) + " " + (bloqueado
                    ? MensajeBloqueado(usuario, 15)
                    : $"Intentos restantes antes del bloqueo temporal: {restantes}."));
                txtPassword.Text = string.Empty;
                txtPassword.Focus();
                return null;
            }
            // SinPermiso also clears the counter, because the password itself was correct.
            if (r.Estado == EstadoCredencial.Valida || r.Estado == EstadoCredencial.SinPermiso)
                IxriZo.Security.BloqueoIntentosLogin.Limpiar(usuario);
            // Any state other than Valida, or a missing user object, shows its message and denies
            // the operation.
            if (r.Estado != EstadoCredencial.Valida || r.Usuario == null)
            {
                Error(MensajeCredencial(r.Estado, usuario, r.Detalle));
                return null;
            }
            // Returns the display name, the authorizing user and that user's id, which are used by
            // Guardar and by the alta and correction dialogs.
            return (Quien(r.Usuario), r.Usuario, r.Usuario.IdUsuario);
        }

        // Asigna la caja enfocada a esta computadora. Devuelve true si la asignación se guardó.
        internal bool IntentarAsignar()
        {
            var caja = CajaEnfocada;
            // Readiness is checked again here because IntentarAsignar is internal and can run
            // without the button's gate.
            if (caja == null || MotivoNoLista(caja) != null)
            {
                Error(caja == null ? "Elija una caja de la lista." : $"{caja.Nombre} no se puede asignar: {MotivoNoLista(caja)}");
                return false;
            }
            // Authorization comes after the readiness check, so no credentials are asked for a
            // caja that cannot be assigned.
            var quien = Autorizar();
            if (quien == null) return false;

            IReadOnlyList<string> otros;
            // Lists other computers that use this caja. A failure is logged and becomes null.
            try { otros = _f.OtrosEquipos(caja); }
            catch (Exception ex)
            {
                AppLogger.Warn($"[{nameof(FrmElegirCaja)}] no se pudo consultar qué computadoras usan la caja {caja.IdCaja}: {ex.Message}");
                otros = null;
            }
            // Null means the check failed, so the operator must confirm anyway. An empty list
            // assigns without a prompt. A non-empty list asks with the computers' names.
            if (otros == null)
            {
                if (!_f.Confirmar(this, "No fue posible comprobar si otra computadora trabaja como la " + caja.Nombre + ". "
                        + "Si dos computadoras usan la misma caja comparten configuración, contador de folios y turno de caja.\n\n"
                        + "¿Desea asignarla de todos modos?", "Caja de esta computadora")) return false;
            }
            else if (otros.Count > 0
                     && !_f.Confirmar(this, TextoCajaOcupada(caja, otros, _f.Equipo), "Caja usada por otra computadora"))
            {
                return false;
            }

            // Saves the assignment together with the authorizer's display name and id.
            try { _f.Guardar(caja.IdCaja, quien.Value.quien, quien.Value.idUsuario); }
            catch (InvalidOperationException ex) when (!EsDeSqlClient(ex))
            {
                // El guardado rechazó la asignación por una regla: se muestra su mensaje. SqlClient también
                // entrega InvalidOperationException, por eso se filtra por el origen: en ese caso aplica el
                // mensaje genérico de conexión del catch de abajo.
                AppLogger.Warn($"[{nameof(FrmElegirCaja)}] la caja {caja.IdCaja} no se asignó", ex);
                // The rule's own message is shown as is, and the window stays open.
                Error(ex.Message);
                return false;
            }
            catch (Exception ex)
            {
                // Falla al guardar: mensaje legible para el operador; el detalle queda en la bitácora.
                AppLogger.Warn($"[{nameof(FrmElegirCaja)}] no se guardó la caja {caja.IdCaja}", ex);
                // Example: a SqlException with Number -2 reads "No fue posible guardar la caja: la
                // base de datos tardó demasiado en responder. Verifique…".
                Error("No fue posible guardar la caja: " + DescribirFalla(ex) + " Verifique la conexión con la base de datos e intente de nuevo.");
                return false;
            }
            // Guardada: lo que sigue no puede tumbar la ventana ni dar la asignación por fallida.
            try { _f.TrasAsignar(caja.IdCaja); }
            catch (Exception ex) { AppLogger.Warn($"[{nameof(FrmElegirCaja)}] tras asignar la caja {caja.IdCaja}", ex); }
            // Returns true once Guardar succeeded, even if TrasAsignar threw.
            return true;
        }

        // Abre el alta de cajas y, al cerrarla, recarga el catálogo y enfoca la caja que haya quedado
        // nueva (o enfoca de nuevo la que ya estaba). Devuelve el id de la caja detectada o null si no
        // cambió nada. Antes de entrar, el alta la autoriza quien se identifica aquí y debe tener el
        // permiso de Catálogos; con sesión ya abierta, lo decide el permiso de la sesión.
        internal int? AbrirAltaYDetectar()
        {
            // Starts from a clean error label, like every action that may end in a message.
            Error(string.Empty);
            var altaNoDisponible = _f.AltaNoDisponible();
            // A non-null text means creation is refused, for example by a mismatched database. It
            // is shown before any credentials are asked.
            if (altaNoDisponible != null) { _f.Avisar(this, altaNoDisponible, "Alta de cajas"); return null; }
            UsuarioActual quien = null;
            // Before login, creation needs both the selector's authorization and the permission of
            // the «Catálogos» view group.
            if (_modo == ModoEleccionCaja.AntesDelLogin)
            {
                var autorizado = Autorizar();
                if (autorizado == null) return null;
                quien = autorizado.Value.autoriza;
                // El permiso es el del grupo de vistas «Catálogos».
                var permisoAlta = AccordionShellForm.PermisoDeGrupoVistas("Catálogos");
                // The null check also covers an authorization that returned no user object.
                if (quien == null || !_f.TienePermiso(quien, permisoAlta))
                {
                    Error("El usuario " + txtUsuario.Text.Trim() + " no tiene permiso para dar de alta cajas (Catálogos). "
                        + "Solicite al administrador que le conceda el permiso o que dé de alta la caja con su usuario.");
                    return null;
                }
            }
            else if (!_f.PermisoAltaSesion(this))
                return null;

            // Snapshot of the listed ids, taken before creation, so new cajas can be detected
            // afterward.
            var antes = new HashSet<int>(_porId.Keys);
            _f.AbrirAlta(this, quien);
            IReadOnlyList<CajaDelCatalogo> despues;
            // Listar runs synchronously here, after the creation dialog returns. A failure becomes
            // null and MostrarCajas shows the read-failure message.
            try { despues = _f.Listar(); }
            catch (Exception ex) { AppLogger.Warn($"[{nameof(FrmElegirCaja)}] " + ex.Message); despues = null; }
            // The new caja is the highest id missing from the snapshot. Example: before {1, 2, 5},
            // after {1, 2, 5, 6, 8} gives 8. No new id gives null.
            int? nueva = despues?.Where(c => !antes.Contains(c.IdCaja)).Select(c => (int?)c.IdCaja).Max();
            // CajaEnfocada is evaluated as an argument before MostrarCajas clears the grid, so it
            // still names the previously focused caja.
            MostrarCajas(despues, seleccionar: nueva ?? CajaEnfocada?.IdCaja);
            return nueva;
        }

        // Aviso para cuando esta ventana trabaja contra una base distinta de la que usa Catálogos → Cajas:
        // corregir la ficha aquí la cambiaría en otra base.
        internal static string MensajeCorregirOtraBase(string cadenaSelector, string cadenaSistema)
        {
            // Formats a connection string as "catalog en server". A string that cannot be parsed
            // yields "(no se pudo leer)" instead of throwing.
            string donde(string cs)
            {
                try
                {
                    var b = new SqlConnectionStringBuilder(cs);
                    return b.InitialCatalog + " en " + b.DataSource;
                }
                catch { return "(no se pudo leer)"; }
            }
            // The message names both databases, so the operator can see which connection the
            // selector uses and which one the system has saved.
            return "Esta ventana elige la caja en la base " + donde(cadenaSelector) + ", pero Catálogos → Cajas guarda en la conexión del "
                 + "sistema, que hoy es " + donde(cadenaSistema) + ". Corregir la ficha aquí la cambiaría en otra base. Guarde primero la "
                 + "conexión nueva (Configurar conexión → Guardar) y vuelva a abrir esta ventana para corregirla desde aquí.";
        }

        // Abre la ficha de la caja enfocada para completarla y, al cerrarla, recarga el catálogo y enfoca
        // la caja nueva que haya aparecido o, si no, la misma caja. Devuelve true si la ficha se abrió.
        internal bool AbrirFichaYRecargar()
        {
            Error(string.Empty);
            var caja = CajaEnfocada;
            // Only SinTienda, SinAlmacen and AlmacenDeOtraTienda cajas can be corrected. A ready
            // or inactive caja gets a message instead.
            if (caja == null || !Corregible(caja))
            {
                Error(caja == null ? "Elija una caja de la lista." : $"{caja.Nombre} no tiene nada que corregir en su ficha.");
                return false;
            }
            var corregirNoDisponible = _f.CorregirNoDisponible();
            // A non-null text means correction is refused. It is shown before any credentials are
            // asked.
            if (corregirNoDisponible != null) { _f.Avisar(this, corregirNoDisponible, "Corregir la ficha de la caja"); return false; }
            UsuarioActual quien = null;
            // Before login, the identified user is handed to the record as quien. With a session
            // open, quien stays null.
            if (_modo == ModoEleccionCaja.AntesDelLogin)
            {
                var autorizado = Autorizar();
                if (autorizado == null) return false;
                quien = autorizado.Value.autoriza;
            }

            // Same detection as alta: ids that were listed before the record opened.
            var antes = new HashSet<int>(_porId.Keys);
            _f.AbrirFicha(this, quien, caja.IdCaja);
            IReadOnlyList<CajaDelCatalogo> despues;
            try { despues = _f.Listar(); }
            catch (Exception ex) { AppLogger.Warn($"[{nameof(FrmElegirCaja)}] " + ex.Message); despues = null; }
            int? nueva = despues?.Where(c => !antes.Contains(c.IdCaja)).Select(c => (int?)c.IdCaja).Max();
            // Without a new id, focus returns to the caja that was just corrected, which may now
            // be ready.
            MostrarCajas(despues, seleccionar: nueva ?? caja.IdCaja);
            // True means the record was opened, not that the caja became ready.
            return true;
        }

        // Ficha de cajas que, al guardar, entrega la caja.
        internal static IxriZo.Edicion.Personalizadas.FrmCajas FichaParaEntregar(int? idCaja)
            => new IxriZo.Edicion.Personalizadas.FrmCajas(idCaja) { EntregaAlGuardar = true };

        /// <summary>
        /// Routes the button to AbrirFichaYRecargar. Its bool result is not needed here because the
        /// method leaves its own message in lblError.
        /// </summary>
        private void BtnCorregir_Click(object sender, EventArgs e) => AbrirFichaYRecargar();

        internal Control BotonCorregir => btnCorregir;

        // La situación de la caja según la regla de contexto de caja, con los datos de su ficha.
        private static ResultadoContextoCaja JuzgarCaja(CajaDelCatalogo c)
            => ContextoCajaRegla.Resolver(c.IdCaja.ToString(CultureInfo.InvariantCulture), true,
                new FichaCaja(c.IdCaja, c.IdTienda, c.IdAlmacen, c.Activa, c.TiendaDelAlmacen, c.PermiteAlmacenOtraTienda));

        /// <summary>
        /// The rule's warning for a caja that can still be assigned. MostrarCajas and
        /// ActualizarBotones use it only on ready cajas.
        /// </summary>
        internal static string AvisoLista(CajaDelCatalogo c) => JuzgarCaja(c).Aviso;

        // Cajas a las que les falta la tienda o el almacén, o cuyo almacén es de otra tienda: se arreglan
        // en su ficha.
        internal static bool Corregible(CajaDelCatalogo c)
        {
            // An inactive caja is not correctable here; its reason points to reactivating it
            // instead.
            var estado = JuzgarCaja(c).Estado;
            return estado == EstadoCaja.SinTienda || estado == EstadoCaja.SinAlmacen || estado == EstadoCaja.AlmacenDeOtraTienda;
        }

        // Por qué la caja no se puede asignar, o null si está lista.
        internal static string MotivoNoLista(CajaDelCatalogo c)
        {
            // Every state is decided by ContextoCajaRegla. This switch only chooses the wording.
            var r = JuzgarCaja(c);
            switch (r.Estado)
            {
                case EstadoCaja.Lista:
                    return null;
                case EstadoCaja.Inactiva:
                    return "está desactivada. Reactívela en Catálogos → Cajas o elija otra caja.";
                case EstadoCaja.SinTienda:
                    // SinTienda also reports a missing warehouse when IdAlmacen is null or ≤ 0, so
                    // both gaps are named together.
                    return !c.IdAlmacen.HasValue || c.IdAlmacen.Value <= 0
                        ? "no tiene tienda ni almacén asignados. " + CaminoFicha
                        : "no tiene tienda asignada. " + CaminoFicha;
                case EstadoCaja.SinAlmacen:
                    return "no tiene almacén asignado. " + CaminoFicha;
                default:
                    // Any other state, such as AlmacenDeOtraTienda, uses the rule's own Motivo
                    // text.
                    return r.Motivo;
            }
        }

        // Valida usuario y contraseña contra la conexión dada y comprueba el permiso de configuración
        // del sistema con esa misma conexión.
        internal static ResultadoCredencial ValidarEn(SqlConnection cnn, string usuario, string password)
        {
            // Here a whitespace-only user or password counts as missing and yields FaltanDatos
            // without touching the database.
            if (string.IsNullOrWhiteSpace(usuario) || string.IsNullOrWhiteSpace(password))
                return new ResultadoCredencial(EstadoCredencial.FaltanDatos, null, "");
            // The user name is trimmed before identification. The password is passed as typed.
            var (valida, _, u) = IxriZo.Security.AuthService.IdentificarEn(cnn, usuario.Trim(), password);
            if (!valida || u == null)
                return new ResultadoCredencial(EstadoCredencial.Incorrecta, null, "");
            // The permission is read on the same connection used for identification, so both
            // answers come from one database.
            bool permiso = TienePermisoEstricto(u, "FUNC_CFG_SISTEMA", cnn);
            // The credential is already known to be valid here, so Juzgar can only return Valida
            // or SinPermiso.
            return new ResultadoCredencial(Juzgar(true, permiso), u, "");
        }

        /// <summary>
        /// Lock message offering supervisor release. Autorizar uses it when the supervisor step is
        /// refused or when a failure locks the account.
        /// </summary>
        internal static string MensajeBloqueado(string usuario, int minutos)
            => $"El usuario {usuario} está bloqueado {minutos} minuto(s) por intentos fallidos. Un supervisor con permiso para "
             + "desbloquear usuarios puede levantar el bloqueo: presione de nuevo el botón y el supervisor lo autoriza con su usuario "
             + $"y contraseña. Si no, intente de nuevo cuando pasen los {minutos} minuto(s).";

        /// <summary>
        /// Lock message used when DesbloqueoDisponible is false: it only offers waiting or another
        /// user with the permission.
        /// </summary>
        internal static string MensajeBloqueadoSinSupervisor(string usuario, int minutos)
            => $"El usuario {usuario} está bloqueado {minutos} minuto(s) por intentos fallidos. Esta ventana valida contra una base "
             + "distinta de la que el sistema tiene guardada, así que aquí no se puede levantar el bloqueo con la autorización de un "
             + $"supervisor: espere {minutos} minuto(s) e intente de nuevo, o escriba el usuario de otra persona con el permiso.";

        // El desbloqueo por supervisor solo se ofrece si esta ventana valida contra la base del sistema.
        internal static bool DesbloqueoDisponibleCon(string cadenaSelector, string cadenaSistema)
            => string.IsNullOrWhiteSpace(cadenaSelector) || MismaBase(cadenaSelector, cadenaSistema);

        // Describe la falla para el operador sin el detalle técnico, que queda en la bitácora.
        internal static string DescribirFalla(Exception ex)
        {
            // Unwraps one level of AggregateException, as thrown by Task waits, so the real cause
            // is classified.
            var causa = ex is AggregateException ag && ag.InnerException != null ? ag.InnerException : ex;
            if (causa is SqlException sql)
            {
                // Each listed SqlException number gets its own operator message. Any other number
                // falls to the generic server message.
                switch (sql.Number)
                {
                    case -2:
                        return "la base de datos tardó demasiado en responder.";
                    case 208:
                        return "la base de datos no tiene las tablas del sistema; créela o verifíquela con «Crear Base de Datos».";
                    case 1205:
                    case 1222:
                        return "la base de datos estaba ocupada con otra operación.";
                    case 4060:
                        return "la base de datos indicada no existe o el usuario de la conexión no tiene acceso a ella.";
                    case 18456:
                        return "el servidor de SQL rechazó el usuario o la contraseña de la conexión.";
                    default:
                        return "el servidor de SQL no respondió o rechazó la operación.";
                }
            }
            // A TimeoutException gets the same wording as SqlException number -2.
            if (causa is TimeoutException)
                return "la base de datos tardó demasiado en responder.";
            // Every other exception type gets the generic text. The full exception goes to the log
            // through the callers.
            return "ocurrió un error inesperado; el detalle quedó en la bitácora del sistema.";
        }

        /// <summary>
        /// Case-insensitive match on the exception's Source. A null Source counts as not from
        /// SqlClient, so that exception's own message is shown.
        /// </summary>
        private static bool EsDeSqlClient(Exception ex)
            => ex.Source?.Contains("SqlClient", StringComparison.OrdinalIgnoreCase) ?? false;

        // Aviso para cuando esta ventana trabaja contra una base distinta de la que usa el alta de cajas:
        // abrirla aquí crearía la caja en otra base.
        internal static string MensajeAltaOtraBase(string cadenaSelector, string cadenaSistema)
        {
            // Same formatting as in MensajeCorregirOtraBase; an unparsable string becomes "(no se
            // pudo leer)".
            string donde(string cs)
            {
                try
                {
                    var b = new SqlConnectionStringBuilder(cs);
                    return b.InitialCatalog + " en " + b.DataSource;
                }
                catch { return "(no se pudo leer)"; } // una cadena vacía no debe tumbar el aviso
            }
            // Besides naming both databases, it offers to assign an existing caja and create the
            // rest after login.
            return "Esta ventana elige la caja en la base " + donde(cadenaSelector) + ", pero el alta de cajas guarda en la conexión "
                 + "del sistema, que hoy es " + donde(cadenaSistema) + ". Abrirla aquí crearía la caja en otra base. "
                 + "Guarde primero la conexión nueva (Configurar conexión → Guardar), vuelva a abrir esta ventana y dé de alta la caja desde aquí; "
                 + "o asigne una caja existente y dé de alta las demás en Catálogos → Cajas después de entrar.";
        }

        // El resultado de validar usuario y contraseña: credencial incorrecta, sin permiso o válida.
        internal static EstadoCredencial Juzgar(bool credencialValida, bool tienePermiso)
            => !credencialValida ? EstadoCredencial.Incorrecta
             : !tienePermiso ? EstadoCredencial.SinPermiso
             : EstadoCredencial.Valida;

        // El permiso se lee con la MISMA conexión de la validación; un rol de administrador pasa siempre.
        internal static bool TienePermisoEstricto(UsuarioActual u, string permiso, SqlConnection cnn)
            => u.Roles.Any(Security.Roles.EsClaveAdmin)
               || Security.RoleGuard.UsuarioTienePermiso(u.IdUsuario, permiso, cnn);

        // Se distinguen los casos sin el detalle de ADO.NET, que confundiría al operador; la excepción
        // completa queda en la bitácora de AppLogger.
        internal static string MensajeCredencial(EstadoCredencial e, string usuario, string detalle)
            => e == EstadoCredencial.FaltanDatos
               ? "Escriba el usuario y la contraseña de quien autoriza la asignación de la caja."
             : e == EstadoCredencial.Incorrecta
               ? "Usuario o contraseña incorrectos. Verifique los datos e intente de nuevo."
             : e == EstadoCredencial.SinPermiso
               ? $"El usuario {usuario} no tiene permiso para elegir la caja de esta computadora (configuración del sistema). "
               + "Esta función no admite autorización por supervisor: debe asignarla un usuario con ese permiso, o el "
               + "administrador puede concedérselo en Administración → Usuarios y permisos."
             : e == EstadoCredencial.SinConexion
               ? "No fue posible validar el usuario contra la base de datos"
                 + (string.IsNullOrWhiteSpace(detalle) ? "." : ": " + detalle.Trim()) + " Verifique la conexión e intente de nuevo."
               : string.Empty;

        /// <summary>
        /// Needs at least one name, since the last index is Count - 1. IntentarAsignar calls it
        /// only when Count &gt; 0.
        /// </summary>
        internal static string TextoCajaOcupada(CajaDelCatalogo c, IReadOnlyList<string> otros, string equipo)
        {
            // Example: ["A", "B", "C"] becomes "A, B y C"; a single name is used as is.
            string listado = otros.Count == 1
                ? otros[0]
                : string.Join(", ", otros.Take(otros.Count - 1)) + " y " + otros[otros.Count - 1];
            // A blank store leaves the phrase out instead of printing an empty " de ".
            string tienda = string.IsNullOrWhiteSpace(c.Tienda) ? string.Empty : " de " + c.Tienda.Trim();
            string plural = otros.Count == 1 ? "la computadora" : "las computadoras";
            return $"La {c.Nombre}{tienda} la usó en los últimos 7 días {plural} {listado}. Si esta computadora ({equipo}) "
                 + "trabaja también como esa caja, las dos comparten configuración, contador de folios y turno de caja.\n\n"
                 + "¿Desea asignarla de todos modos a esta computadora?";
        }

        /// <summary>
        /// Example: name «Cajero Uno» with user «caja1» gives «Cajero Uno (caja1)». When both match
        /// ignoring case, or the user is blank, only the name is used. A blank name gives the user
        /// alone, and a null user gives an empty string.
        /// </summary>
        internal static string Quien(UsuarioActual u)
        {
            if (u == null) return string.Empty;
            string nombre = (u.NombreCompleto ?? string.Empty).Trim();
            string usuario = (u.Usuario ?? string.Empty).Trim();
            if (nombre.Length == 0) return usuario;
            if (usuario.Length == 0 || string.Equals(nombre, usuario, StringComparison.OrdinalIgnoreCase)) return nombre;
            return nombre + " (" + usuario + ")";
        }

        // Mismo servidor y misma base de datos; las demás claves de la cadena no cuentan.
        internal static bool MismaBase(string a, string b)
        {
            // Only DataSource and InitialCatalog are compared, trimmed and case-insensitive.
            // "Server=S;Database=D;User Id=x" matches "Data Source=s;Initial Catalog=d;Integrated
            // Security=true".
            try
            {
                var sa = new SqlConnectionStringBuilder(a);
                var sb = new SqlConnectionStringBuilder(b);
                // A string that cannot be parsed makes the comparison false, which
                // DesbloqueoDisponibleCon reads as a different database.
                return string.Equals(sa.DataSource?.Trim(), sb.DataSource?.Trim(), StringComparison.OrdinalIgnoreCase)
                    && string.Equals(sa.InitialCatalog?.Trim(), sb.InitialCatalog?.Trim(), StringComparison.OrdinalIgnoreCase);
            }
            catch { return false; }
        }

        /// <summary>
        /// Column order must match the positional Rows.Add in MostrarCajas. Lista is a bool that
        /// the grid, ActualizarBotones and the focus search read by casting.
        /// </summary>
        private static DataTable NuevaTabla()
            => new DataTable("Cajas") { Locale = System.Globalization.CultureInfo.InvariantCulture, Columns =
            {
                { "IdCaja", typeof(int) }, { "Caja", typeof(string) }, { "Tienda", typeof(string) },
                { "Situacion", typeof(string) }, { "Lista", typeof(bool) },
            }};

        /// <summary>
        /// Disposes the designer container, which may be null because InitializeComponent never
        /// creates it, and then the base form.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            // Only managed components are released, and only when disposing explicitly.
            if (disposing && components != null) components.Dispose();
            base.Dispose(disposing);
        }

        /// <summary>
        /// Builds the layout and wires the handlers for focus change, cell style, double-click,
        /// button clicks and Load. It must run before ConfigurarUi, which writes into these
        /// controls. AcceptButton is btnAsignar, so Enter assigns only while that button is
        /// enabled.
        /// </summary>
        private void InitializeComponent()
        {
            tlpCuerpo = new TableLayoutPanel();
            lblInfo = new LabelControl();
            gridCajas = new GridControl();
            gvCajas = new GridView();
            colCaja = new GridColumn();
            colTienda = new GridColumn();
            colSituacion = new GridColumn();
            lblDetalle = new LabelControl();
            tlpCredenciales = new TableLayoutPanel();
            lblCredenciales = new LabelControl();
            lblUsuario = new LabelControl();
            txtUsuario = new TextEdit();
            lblPassword = new LabelControl();
            txtPassword = new TextEdit();
            lblError = new LabelControl();
            pnlBotones = new FlowLayoutPanel();
            btnCancelar = new SimpleButton();
            btnAsignar = new SimpleButton();
            btnAlta = new SimpleButton();
            btnCorregir = new SimpleButton();
            btnActualizar = new SimpleButton();
            ((ISupportInitialize)gridCajas).BeginInit();
            ((ISupportInitialize)gvCajas).BeginInit();
            ((ISupportInitialize)txtUsuario.Properties).BeginInit();
            ((ISupportInitialize)txtPassword.Properties).BeginInit();
            tlpCuerpo.SuspendLayout();
            tlpCredenciales.SuspendLayout();
            pnlBotones.SuspendLayout();
            SuspendLayout();
            //
            // tlpCuerpo
            //
            tlpCuerpo.ColumnCount = 1;
            tlpCuerpo.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            tlpCuerpo.Controls.Add(lblInfo, 0, 0);
            tlpCuerpo.Controls.Add(gridCajas, 0, 1);
            tlpCuerpo.Controls.Add(lblDetalle, 0, 2);
            tlpCuerpo.Controls.Add(tlpCredenciales, 0, 3);
            tlpCuerpo.Controls.Add(lblError, 0, 4);
            tlpCuerpo.Controls.Add(pnlBotones, 0, 5);
            tlpCuerpo.Dock = DockStyle.Fill;
            tlpCuerpo.Location = new Point(0, 0);
            tlpCuerpo.Name = "tlpCuerpo";
            tlpCuerpo.Padding = new Padding(12, 10, 12, 6);
            tlpCuerpo.RowCount = 6;
            tlpCuerpo.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            tlpCuerpo.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            tlpCuerpo.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            tlpCuerpo.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            tlpCuerpo.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            tlpCuerpo.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            tlpCuerpo.Size = new Size(620, 440);
            tlpCuerpo.TabIndex = 0;
            //
            // lblInfo
            //
            lblInfo.Anchor = AnchorStyles.Left | AnchorStyles.Right;
            lblInfo.AutoSizeMode = LabelAutoSizeMode.Vertical;
            lblInfo.Location = new Point(15, 13);
            lblInfo.Margin = new Padding(3, 3, 3, 8);
            lblInfo.Name = "lblInfo";
            lblInfo.Size = new Size(590, 26);
            lblInfo.Text = "Elija la caja con la que trabaja esta computadora. La tienda y el almacén salen de la ficha de la caja.";
            //
            // gridCajas
            //
            gridCajas.Dock = DockStyle.Fill;
            gridCajas.Location = new Point(15, 50);
            gridCajas.MainView = gvCajas;
            gridCajas.Name = "gridCajas";
            gridCajas.Size = new Size(590, 180);
            gridCajas.TabIndex = 1;
            gridCajas.ViewCollection.AddRange(new DevExpress.XtraGrid.Views.Base.BaseView[] { gvCajas });
            gridCajas.DoubleClick += GridCajas_DoubleClick;
            //
            // gvCajas
            //
            gvCajas.Columns.AddRange(new GridColumn[] { colCaja, colTienda, colSituacion });
            gvCajas.FocusRectStyle = DrawFocusRectStyle.RowFullFocus;
            gvCajas.GridControl = gridCajas;
            gvCajas.Name = "gvCajas";
            gvCajas.OptionsBehavior.Editable = false;
            gvCajas.OptionsBehavior.ReadOnly = true;
            gvCajas.OptionsCustomization.AllowGroup = false;
            gvCajas.OptionsSelection.EnableAppearanceFocusedCell = false;
            gvCajas.OptionsView.ShowGroupPanel = false;
            gvCajas.OptionsView.ShowIndicator = false;
            gvCajas.RowCellStyle += GvCajas_RowCellStyle;
            gvCajas.FocusedRowChanged += GvCajas_FocusedRowChanged;
            //
            // colCaja
            //
            colCaja.Caption = "Caja";
            colCaja.FieldName = "Caja";
            colCaja.Name = "colCaja";
            colCaja.Visible = true;
            colCaja.VisibleIndex = 0;
            colCaja.Width = 180;
            //
            // colTienda
            //
            colTienda.Caption = "Tienda";
            colTienda.FieldName = "Tienda";
            colTienda.Name = "colTienda";
            colTienda.Visible = true;
            colTienda.VisibleIndex = 1;
            colTienda.Width = 150;
            //
            // colSituacion
            //
            colSituacion.Caption = "Situación";
            colSituacion.FieldName = "Situacion";
            colSituacion.Name = "colSituacion";
            colSituacion.Visible = true;
            colSituacion.VisibleIndex = 2;
            colSituacion.Width = 240;
            //
            // lblDetalle
            //
            lblDetalle.Anchor = AnchorStyles.Left | AnchorStyles.Right;
            lblDetalle.AutoSizeMode = LabelAutoSizeMode.Vertical;
            lblDetalle.Location = new Point(15, 239);
            lblDetalle.Margin = new Padding(3, 6, 3, 6);
            lblDetalle.Name = "lblDetalle";
            lblDetalle.Size = new Size(590, 13);
            lblDetalle.Text = "Leyendo el catálogo de cajas…";
            //
            // tlpCredenciales
            //
            tlpCredenciales.AutoSize = true;
            tlpCredenciales.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            tlpCredenciales.ColumnCount = 2;
            tlpCredenciales.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            tlpCredenciales.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            tlpCredenciales.Controls.Add(lblCredenciales, 0, 0);
            tlpCredenciales.SetColumnSpan(lblCredenciales, 2);
            tlpCredenciales.Controls.Add(lblUsuario, 0, 1);
            tlpCredenciales.Controls.Add(txtUsuario, 1, 1);
            tlpCredenciales.Controls.Add(lblPassword, 0, 2);
            tlpCredenciales.Controls.Add(txtPassword, 1, 2);
            tlpCredenciales.Dock = DockStyle.Fill;
            tlpCredenciales.Location = new Point(15, 261);
            tlpCredenciales.Name = "tlpCredenciales";
            tlpCredenciales.RowCount = 3;
            tlpCredenciales.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            tlpCredenciales.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            tlpCredenciales.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            tlpCredenciales.Size = new Size(590, 84);
            tlpCredenciales.TabIndex = 2;
            //
            // lblCredenciales
            //
            lblCredenciales.Anchor = AnchorStyles.Left | AnchorStyles.Right;
            lblCredenciales.AutoSizeMode = LabelAutoSizeMode.Vertical;
            lblCredenciales.Location = new Point(3, 3);
            lblCredenciales.Margin = new Padding(3, 3, 3, 6);
            lblCredenciales.Name = "lblCredenciales";
            lblCredenciales.Size = new Size(584, 13);
            lblCredenciales.Text = "Autoriza un usuario con permiso de configuración del sistema:";
            //
            // lblUsuario
            //
            lblUsuario.Anchor = AnchorStyles.Left;
            lblUsuario.Location = new Point(3, 28);
            lblUsuario.Margin = new Padding(3, 4, 8, 4);
            lblUsuario.Name = "lblUsuario";
            lblUsuario.Text = "Usuario:";
            //
            // txtUsuario
            //
            txtUsuario.Anchor = AnchorStyles.Left | AnchorStyles.Right;
            txtUsuario.Location = new Point(80, 25);
            txtUsuario.Name = "txtUsuario";
            txtUsuario.Properties.MaxLength = 50;
            txtUsuario.Size = new Size(507, 20);
            txtUsuario.TabIndex = 3;
            //
            // lblPassword
            //
            lblPassword.Anchor = AnchorStyles.Left;
            lblPassword.Location = new Point(3, 56);
            lblPassword.Margin = new Padding(3, 4, 8, 4);
            lblPassword.Name = "lblPassword";
            lblPassword.Text = "Contraseña:";
            //
            // txtPassword
            //
            txtPassword.Anchor = AnchorStyles.Left | AnchorStyles.Right;
            txtPassword.Location = new Point(80, 53);
            txtPassword.Name = "txtPassword";
            txtPassword.Properties.MaxLength = 100;
            txtPassword.Properties.PasswordChar = '●';
            txtPassword.Size = new Size(507, 20);
            txtPassword.TabIndex = 4;
            //
            // lblError
            //
            lblError.Anchor = AnchorStyles.Left | AnchorStyles.Right;
            lblError.AutoSizeMode = LabelAutoSizeMode.Vertical;
            lblError.Location = new Point(15, 354);
            lblError.Margin = new Padding(3, 6, 3, 6);
            lblError.Name = "lblError";
            lblError.Size = new Size(590, 13);
            lblError.Text = "";
            lblError.Visible = false;
            //
            // pnlBotones
            //
            pnlBotones.AutoSize = true;
            pnlBotones.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            pnlBotones.Controls.Add(btnCancelar);
            pnlBotones.Controls.Add(btnAsignar);
            pnlBotones.Controls.Add(btnAlta);
            pnlBotones.Controls.Add(btnCorregir);
            pnlBotones.Controls.Add(btnActualizar);
            pnlBotones.Dock = DockStyle.Fill;
            pnlBotones.FlowDirection = FlowDirection.RightToLeft;
            pnlBotones.Location = new Point(15, 379);
            pnlBotones.Name = "pnlBotones";
            pnlBotones.Size = new Size(590, 52);
            pnlBotones.TabIndex = 5;
            //
            // btnCancelar
            //
            btnCancelar.DialogResult = DialogResult.Cancel;
            btnCancelar.Location = new Point(487, 3);
            btnCancelar.MinimumSize = new Size(0, 40);
            btnCancelar.Name = "btnCancelar";
            btnCancelar.Size = new Size(100, 40);
            btnCancelar.TabIndex = 9;
            btnCancelar.Text = "Cancelar";
            //
            // btnAsignar
            //
            btnAsignar.Enabled = false;
            btnAsignar.Location = new Point(331, 3);
            btnAsignar.MinimumSize = new Size(0, 40);
            btnAsignar.Name = "btnAsignar";
            btnAsignar.Size = new Size(150, 40);
            btnAsignar.TabIndex = 6;
            btnAsignar.Text = "Asignar esta caja";
            btnAsignar.Click += BtnAsignar_Click;
            //
            // btnAlta
            //
            btnAlta.Location = new Point(175, 3);
            btnAlta.MinimumSize = new Size(0, 40);
            btnAlta.Name = "btnAlta";
            btnAlta.Size = new Size(150, 40);
            btnAlta.TabIndex = 7;
            btnAlta.Text = "Dar de alta una caja…";
            btnAlta.Click += BtnAlta_Click;
            //
            // btnCorregir
            //
            btnCorregir.Location = new Point(3, 49);
            btnCorregir.MinimumSize = new Size(0, 40);
            btnCorregir.Name = "btnCorregir";
            btnCorregir.Size = new Size(150, 40);
            btnCorregir.TabIndex = 10;
            btnCorregir.Text = "Corregir la ficha…";
            btnCorregir.Visible = false;
            btnCorregir.Click += BtnCorregir_Click;
            //
            // btnActualizar
            //
            btnActualizar.Location = new Point(49, 3);
            btnActualizar.MinimumSize = new Size(0, 40);
            btnActualizar.Name = "btnActualizar";
            btnActualizar.Size = new Size(120, 40);
            btnActualizar.TabIndex = 8;
            btnActualizar.Text = "Actualizar lista";
            btnActualizar.Click += BtnActualizar_Click;
            //
            // FrmElegirCaja
            //
            AcceptButton = btnAsignar;
            AutoScaleDimensions = new SizeF(6F, 13F);
            AutoScaleMode = AutoScaleMode.Font;
            CancelButton = btnCancelar;
            ClientSize = new Size(620, 440);
            Controls.Add(tlpCuerpo);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            Name = "FrmElegirCaja";
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterParent;
            Text = "Caja de esta computadora";
            Load += FrmElegirCaja_Load;
            ((ISupportInitialize)gridCajas).EndInit();
            ((ISupportInitialize)gvCajas).EndInit();
            ((ISupportInitialize)txtUsuario.Properties).EndInit();
            ((ISupportInitialize)txtPassword.Properties).EndInit();
            tlpCuerpo.ResumeLayout(false);
            tlpCuerpo.PerformLayout();
            tlpCredenciales.ResumeLayout(false);
            tlpCredenciales.PerformLayout();
            pnlBotones.ResumeLayout(false);
            ResumeLayout(false);
        }
    }
}
