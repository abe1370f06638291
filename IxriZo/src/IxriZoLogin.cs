/*
 * Runs the point-of-sale login window. It offers a user name and password, an optional fingerprint
 * button and, when the restaurant module is on and waiters are listed, a quick-pick waiter panel
 * with a numeric keypad and a store filter. A successful normal login stores the user in
 * Program.UsuarioActual, hides this form and shows ModuleSelect modally; VolverAlLogin later
 * clears the session and reuses the hidden form. The second constructor turns the same form into
 * an identification dialog. Identificar returns who identified, or a supervisor's authorization,
 * instead of opening the dashboard. Typed, waiter and fingerprint logins end up in
 * simpleButton1_Click or IniciarSesion, which share lockout, audit and forced password change
 * steps.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;
using DevExpress.XtraEditors;
using IxriZo.Configuracion;
using IxriZo.Helpers;
using IxriZo.Security;
using IxriZo.Security.Huella;
using IxriZo.Ventas;
using IxriZo.Restaurante;

namespace IxriZo
{
    public class IxriZoLogin : XtraForm
    {
        private SimpleButton _btnHuella;
        /// <summary>
        /// Kept apart from the button's Visible property because InicializarLoginTouch decides from
        /// it whether to reserve a row for the fingerprint button.
        /// </summary>
        private bool _huellaVisible;
        /// <summary>
        /// Null in the normal login; any non-null value switches the form into identification mode
        /// for every method that tests it.
        /// </summary>
        private readonly OpcionesIdentificacion _identificar;
        private SimpleButton _btnSupervisor;

        /// <summary>Panel con la lista de meseros (login rápido del restaurante). Solo en el
        /// Login normal o en una identificación sin usuario esperado.</summary>
        private PanelControl _pnlMeseros;
        private bool _touch;                                  // login con el Touch POS
        /// <summary>
        /// Assigned only while still null, so it keeps the size from before the waiter panel first
        /// grew the form; for example the designer's 272x212 stays the base even after the form
        /// becomes 618x520.
        /// </summary>
        private Size? _clientSizeSinMeseros;                  // tamaño del form sin la zona de meseros

        /// <summary>Entrada rápida por teclado (escáner de brazalete o teclado): el número o nombre del mesero.</summary>
        private TextEdit _txtNumeroMesero;
        /// <summary>Meseros que cumplen el filtro de la entrada rápida.</summary>
        private ListBoxControl _lstMeseros;
        private LabelControl _lblSinMeseros;

        /// <summary>Tienda cuyos meseros se muestran. null = sin filtro de tienda.</summary>
        private int? _tiendaFiltro;

        /// <summary>Si el restaurante está encendido, guardado 60 segundos para no consultar la
        /// configuración en cada login.</summary>
        private static bool? _restauranteCache;
        /// <summary>
        /// Expiry of _restauranteCache in UTC. Both statics are shared by every login instance, so
        /// a new form created by VolverAlLogin within the 60 seconds reuses the cached answer.
        /// </summary>
        private static DateTime _restauranteCacheHasta;
        /// <summary>La próxima carga vuelve a leer la lista de meseros aunque haya caché.</summary>
        private static bool _forzarLista;

        private System.ComponentModel.IContainer components;
        private LabelControl labelControl1;
        private TextEdit txtUsuario;
        private TextEdit txtPassword;
        private LabelControl labelControl2;
        private SimpleButton simpleButton1;
        private SimpleButton simpleButton2;
        private SimpleButton simpleButton3;

        /// <summary>
        /// Set only by Identificado. Identificar reads it, together with the two supervisor
        /// properties, after the dialog closes with OK.
        /// </summary>
        public UsuarioActual UsuarioIdentificado { get; private set; }
        public bool AutorizadoPorSupervisor { get; private set; }
        /// <summary>
        /// Zero when the current session already had the supervisor permission; otherwise the id
        /// returned by SupervisorAuthDialog.
        /// </summary>
        public int IdSupervisorAutorizo { get; private set; }

        /// <summary>
        /// Starts empty rather than null, so the store filter and the list painting can run their
        /// queries before any list has been loaded.
        /// </summary>
        private List<MeserosService.MeseroLogin> _meseros = new List<MeserosService.MeseroLogin>();

        /// <summary>
        /// Order matters here. The fingerprint button must exist and know its visibility before the
        /// touch layout places it, and both need the designer controls. The waiter panel is built
        /// later in OnLoad, after any identification setup has run.
        /// </summary>
        public IxriZoLogin()
        {
            InitializeComponent();
            InicializarBotonHuella();
            InicializarLoginTouch();
        }

        /// <summary>
        /// Modo de identificación: la misma ventana de login, pero solo identifica a alguien (no abre el
        /// dashboard) y devuelve el resultado. Sirve para confirmar a un usuario esperado o pedir la
        /// autorización de un supervisor que tenga permiso.
        /// </summary>
        public IxriZoLogin(OpcionesIdentificacion opciones) : this()
        {
            // Rejecting null keeps _identificar == null as the sole marker of the normal login,
            // which IniciarSesion, simpleButton1_Click, VolverAlLogin and the fingerprint path all
            // test.
            _identificar = opciones ?? throw new ArgumentNullException(nameof(opciones));
            ConfigurarIdentificacion();
        }

        /// <summary>Muestra el Login en modo identificación y devuelve el resultado o null si se canceló.</summary>
        public static ResultadoIdentificacion Identificar(IWin32Window owner, OpcionesIdentificacion opciones)
        {
            // The using block disposes the form only after the result record has been built, so
            // the properties are read from the live object.
            using var frm = new IxriZoLogin(opciones);
            var res = frm.ShowDialog(owner);
            // Any result other than OK, such as the Cancel button, gives the caller null.
            if (res != DialogResult.OK) return null;
            return new ResultadoIdentificacion(frm.UsuarioIdentificado, frm.AutorizadoPorSupervisor, frm.IdSupervisorAutorizo);
        }

        /// <summary>Cierra la sesión y deja la ventana de Login lista para el siguiente usuario:
        /// borra la sesión (usuario, caché de permisos y el actor de auditoría), reinicia la entrada y
        /// vacía los campos. Si ya hay un Login abierto lo reutiliza y lo pone al frente.</summary>
        public static void VolverAlLogin()
        {
            Program.UsuarioActual = null;
            RoleGuard.InvalidarCache();
            RoleGuard.LimpiarActor();
            ModuleSelect.ReiniciarEntrada();

            // Only a login in normal mode is reused; identification dialogs are skipped. If none
            // is open, a fresh form is created, and its OnLoad will find the panel already built
            // by the refresh below.
            IxriZoLogin login = null;
            foreach (Form f in Application.OpenForms)
                if (f is IxriZoLogin l && l._identificar == null) { login = l; break; }
            if (login == null) login = new IxriZoLogin();

            login.txtUsuario.Text = string.Empty;
            login.txtPassword.Text = string.Empty;
            // Forces a freshly read waiter list. On a new form this builds the panel before
            // OnLoad, whose own call then returns at the _pnlMeseros guard.
            login.RefrescarBotonesMeseros();
            // Show, Activate and Focus in this order bring a hidden reused form back to the front
            // with the cursor in the user name field.
            login.Show();
            login.Activate();
            login.txtUsuario.Focus();
        }

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            // Building here rather than in the constructor lets identification mode set
            // StartPosition first, and StartPosition decides whether the enlarged form is
            // recentred.
            InicializarBotonesMeseros();
        }

        /// <summary>
        /// Login rápido: a la derecha del Login aparece la lista de meseros, con su número y su nombre,
        /// un teclado numérico y, si hay meseros de varias tiendas, el filtro de tienda. Solo si el
        /// restaurante está encendido y hay meseros; no aparece cuando se espera a un usuario concreto.
        /// </summary>
        private void InicializarBotonesMeseros()
        {
            // Guards against a second build. VolverAlLogin may already have built the panel before
            // OnLoad, and RefrescarBotonesMeseros sets this field to null before rebuilding.
            if (_pnlMeseros != null) return;
            // Leaving before the list load also leaves _forzarLista untouched, so a pending forced
            // reload carries over to the next form that actually shows the panel.
            if (_identificar != null && !string.IsNullOrWhiteSpace(_identificar.UsuarioEsperado)) return;

            if (!RestauranteEncendido()) return;

            _meseros = MeserosService.ListarParaLogin(_forzarLista);
            // The force flag is consumed by this single load and reset, so later opens go back to
            // the cached list.
            _forzarLista = false;
            if (_meseros.Count == 0) return;

            // Example: from the designer size 272x212, alto = max(212, 520) = 520 and izquierda =
            // 280. The panel then sits at (280, 8) with size 330x504, and the form becomes
            // 618x520. In touch mode the base width is 470, giving izquierda 478.
            _clientSizeSinMeseros ??= ClientSize;
            var alto = Math.Max(_clientSizeSinMeseros.Value.Height, 520);
            var izquierda = _clientSizeSinMeseros.Value.Width + 8;

            _pnlMeseros = new PanelControl
            {
                Name = "pnlMeseros",
                Location = new Point(izquierda, 8),
                Size = new Size(330, alto - 16),
            };

            // The list is the only Fill control. It is added to the panel first so it is docked
            // last and takes whatever space the top and bottom strips leave.
            var lista = new ListBoxControl { Dock = DockStyle.Fill, Name = "lstMeseros" };
            _lstMeseros = lista;
            lista.Appearance.Font = new Font("Segoe UI", 11f);
            lista.Appearance.Options.UseFont = true;
            lista.ItemHeight = 32;
            // Double-click and Enter both take the selected row. PintarMeseros selects the first
            // match after every filter change, so a scanned number followed by Enter picks the
            // first waiter matching it.
            lista.DoubleClick += (_, __) => TomarMeseroDeLaLista(lista);
            lista.KeyDown += (_, e) =>
            {
                if (e.KeyCode != Keys.Enter) return;
                e.Handled = true;
                TomarMeseroDeLaLista(lista); // escaneó el brazalete: lo toma solo
            };

            // Aviso bajo la lista: por qué está vacía o el aviso de la tienda.
            var lblSinMeseros = new LabelControl
            {
                Dock = DockStyle.Bottom,
                AutoSizeMode = LabelAutoSizeMode.Vertical,
                Padding = new Padding(8, 2, 8, 2),
                Name = "lblSinMeseros",
            };
            lblSinMeseros.Appearance.TextOptions.WordWrap = DevExpress.Utils.WordWrap.Wrap;
            lblSinMeseros.Appearance.Options.UseTextOptions = true;
            lblSinMeseros.Appearance.ForeColor = TemaTouch.TextoTenue;
            lblSinMeseros.Appearance.Options.UseForeColor = true;
            _lblSinMeseros = lblSinMeseros;

            // All three builders run before PintarMeseros. The filter builder sets _tiendaFiltro
            // and the row builder sets _txtNumeroMesero, and the first paint reads both.
            var teclado = ConstruirTecladoNumero(330);
            var fila = ConstruirFilaNumero(lista);
            var filtroTienda = ConstruirFiltroTienda(lista);

            var titulo = new LabelControl
            {
                Text = "Meseros: su número o su nombre",
                Dock = DockStyle.Top,
                AutoSizeMode = LabelAutoSizeMode.None,
                Height = 30,
                Padding = new Padding(8, 8, 8, 0),
            };
            titulo.Appearance.Font = new Font("Segoe UI", 10.5f, FontStyle.Bold);
            titulo.Appearance.Options.UseFont = true;

            // WinForms docks from the last added control to the first. The title therefore ends up
            // topmost, then the store filter, then the number row; the keypad is the lowest strip
            // with the notice just above it, and the list fills the middle.
            _pnlMeseros.Controls.Add(lista);
            _pnlMeseros.Controls.Add(lblSinMeseros);
            _pnlMeseros.Controls.Add(teclado);
            _pnlMeseros.Controls.Add(fila);
            if (filtroTienda != null) _pnlMeseros.Controls.Add(filtroTienda);
            _pnlMeseros.Controls.Add(titulo);

            Controls.Add(_pnlMeseros);

            // The first paint runs with no text typed, so it shows every waiter of the filtered
            // store and the store notice.
            PintarMeseros(lista);
            ClientSize = new Size(izquierda + 330 + 8, alto);
            // The form is recentred only when it is meant to be centred on screen; an
            // identification dialog uses CenterParent and keeps its place.
            if (StartPosition == FormStartPosition.CenterScreen) CenterToScreen();
        }

        /// <summary>Combo de tiendas: solo si hay meseros ligados a una tienda y más de una tienda que elegir.
        /// Arranca en la tienda de la caja.</summary>
        private ComboBoxEdit ConstruirFiltroTienda(ListBoxControl lista)
        {
            // When no waiter has BaseConTienda set, or no store is configured for the cash
            // register, the list is not filtered by store at all.
            if (!_meseros.Exists(m => m.BaseConTienda))
            {
                _tiendaFiltro = null;
                return null;
            }

            var tiendaCaja = TiendaDeLaCaja();
            // TiendaDeLaCaja returns 0 both when the configuration has no store and when reading
            // it throws.
            if (tiendaCaja <= 0)
            {
                _tiendaFiltro = null;
                return null;
            }
            // Set before the count check, so that with a single store the list is still filtered
            // by that store even though no combo is shown.
            _tiendaFiltro = tiendaCaja;

            // Example: waiters in stores 5 and 2 with the register in store 2 give [5, 2]. A
            // register in store 9 with no waiters adds 9, making [5, 2, 9]. Fewer than two stores
            // leaves nothing to choose.
            var tiendas = _meseros.Where(m => m.IdTienda.HasValue).Select(m => m.IdTienda.Value).Distinct().ToList();
            if (!tiendas.Contains(tiendaCaja)) tiendas.Add(tiendaCaja);
            if (tiendas.Count < 2) return null;

            var cbo = new ComboBoxEdit { Dock = DockStyle.Top, Name = "cboTiendaMeseros", Height = 32 };
            cbo.Properties.TextEditStyle = DevExpress.XtraEditors.Controls.TextEditStyles.HideTextEditor;
            cbo.Properties.Appearance.Font = new Font("Segoe UI", 10f);
            cbo.Properties.Appearance.Options.UseFont = true;

            foreach (var id in tiendas.OrderBy(i => i))
            {
                // A store added only because it is the register's has no waiter to name it, so it
                // is listed as "Tienda 9" and so on.
                var nombre = _meseros.FirstOrDefault(m => m.IdTienda == id)?.Tienda ?? "";
                cbo.Properties.Items.Add(new TiendaItem(id, string.IsNullOrWhiteSpace(nombre) ? $"Tienda {id}" : nombre));
            }

            // Index 0 is only a fallback. The loop then moves to the register's store, which is
            // always in the list because of the earlier Add.
            cbo.SelectedIndex = 0;
            for (int i = 0; i < cbo.Properties.Items.Count; i++)
            {
                if (cbo.Properties.Items[i] is TiendaItem item && item.Id == tiendaCaja)
                {
                    cbo.SelectedIndex = i;
                    break;
                }
            }
            _tiendaFiltro = (cbo.SelectedItem as TiendaItem)?.Id ?? tiendaCaja;

            // Hooked after the initial selection, so setting SelectedIndex above does not trigger
            // a paint; InicializarBotonesMeseros paints once after the whole panel is assembled.
            cbo.SelectedIndexChanged += (_, __) =>
            {
                _tiendaFiltro = (cbo.SelectedItem as TiendaItem)?.Id;
                PintarMeseros(lista);
            };
            return cbo;
        }

        /// <summary>Fila con el campo del número o nombre del mesero y el botón Borrar.</summary>
        private PanelControl ConstruirFilaNumero(ListBoxControl lista)
        {
            // Positions are absolute within the 330-wide panel: the label at x 8, the field from
            // 40 to 220 and the button from 226 to 318.
            var fila = new PanelControl { Dock = DockStyle.Top, Height = 44, Name = "pnlNumeroMesero" };

            var lblNumero = new LabelControl
            {
                Text = "N.o",
                Location = new Point(8, 14),
                AutoSizeMode = LabelAutoSizeMode.None,
                Size = new Size(28, 20),
            };

            var txtNumero = new TextEdit
            {
                Location = new Point(40, 8),
                Size = new Size(180, 30),
                Name = "txtNumeroMesero",
            };
            txtNumero.Properties.Appearance.Font = new Font("Segoe UI", 13f);
            txtNumero.Properties.Appearance.Options.UseFont = true;
            txtNumero.Properties.NullValuePrompt = "número o nombre";
            txtNumero.Properties.ShowNullValuePromptWhenFocused = true;
            // Every change of the text, whether typed, scanned or set by Teclear, refilters the
            // list.
            txtNumero.EditValueChanged += (_, __) => PintarMeseros(lista);
            txtNumero.KeyDown += (_, e) =>
            {
                if (e.KeyCode != Keys.Enter) return;
                e.Handled = true;
                TomarMeseroDeLaLista(lista); // escaneó el brazalete: lo toma solo
            };
            _txtNumeroMesero = txtNumero;

            var btnBorrarNum = new SimpleButton
            {
                Text = "Borrar",
                Location = new Point(226, 8),
                Size = new Size(92, 30),
                Name = "btnBorrarNumero",
            };
            TemaTouch.Estilo(btnBorrarNum, TemaTouch.Neutro, TemaTouch.Texto, 10f);
            // This Borrar clears the whole entry, the same as the keypad's C key; the keypad's
            // Borra key removes only the last character.
            btnBorrarNum.Click += (_, __) => Teclear("C");

            fila.Controls.Add(lblNumero);
            fila.Controls.Add(txtNumero);
            fila.Controls.Add(btnBorrarNum);
            return fila;
        }

        /// <summary>Teclado numérico en pantalla (0-9, limpiar y borrar) con el botón Elegir.</summary>
        private PanelControl ConstruirTecladoNumero(int anchoPanel)
        {
            var teclado = new PanelControl { Dock = DockStyle.Bottom, Height = 192, Name = "pnlTecladoMesero" };
            var teclas = new string[,]
            {
                { "1", "2", "3" },
                { "4", "5", "6" },
                { "7", "8", "9" },
                { "C", "0", "<" },
            };
            // Example: with 330 the key width is (330 - 32) / 3 = 99 in integer division. Columns
            // start at x 8, 115 and 222 and rows at y 4, 40, 76 and 112. Elegir at y 152 spans 99
            // * 3 + 16 = 313 and ends at 186 inside the 192-high panel.
            var anchoTecla = (anchoPanel - 32) / 3;

            for (int fila = 0; fila < 4; fila++)
            {
                for (int col = 0; col < 3; col++)
                {
                    // t is declared inside the loop, so each button's Click lambda captures its
                    // own key.
                    var t = teclas[fila, col];
                    var btn = new SimpleButton
                    {
                        Text = t == "<" ? "Borra" : t,
                        Location = new Point(8 + col * (anchoTecla + 8), 4 + fila * 36),
                        Size = new Size(anchoTecla, 32),
                        Name = "tecla" + (t == "<" ? "Borrar" : t == "C" ? "Limpiar" : t),
                    };
                    TemaTouch.Estilo(btn, TemaTouch.Neutro, TemaTouch.Texto, 13f);
                    btn.Click += (_, __) => Teclear(t);
                    teclado.Controls.Add(btn);
                }
            }

            var btnElegir = new SimpleButton
            {
                Text = "Elegir",
                Location = new Point(8, 152),
                Size = new Size(anchoTecla * 3 + 16, 34),
                Name = "btnElegirMesero",
            };
            TemaTouch.Estilo(btnElegir, TemaTouch.Exito, Color.White, 12f);
            // Reads _lstMeseros at click time. The null check covers the moment after
            // RefrescarBotonesMeseros has cleared it.
            btnElegir.Click += (_, __) => { if (_lstMeseros != null) TomarMeseroDeLaLista(_lstMeseros); };
            teclado.Controls.Add(btnElegir);

            return teclado;
        }

        /// <summary>
        /// Example: with "12" typed, "&lt;" leaves "1", "C" leaves "" and "3" gives "123". The new
        /// text fires EditValueChanged, which repaints the list. Without the number field nothing
        /// happens.
        /// </summary>
        private void Teclear(string tecla)
        {
            if (_txtNumeroMesero == null) return;
            var actual = _txtNumeroMesero.Text ?? "";
            _txtNumeroMesero.Text = tecla switch
            {
                "C" => "",
                "<" => actual.Length > 0 ? actual.Substring(0, actual.Length - 1) : "",
                _ => actual + tecla,
            };
        }

        /// <summary>Llena la lista con los meseros de la tienda elegida que empiezan con el número
        /// escrito o contienen el texto en su nombre, y pone el aviso de abajo.</summary>
        private void PintarMeseros(ListBoxControl lista)
        {
            // An empty query shows all waiters. Otherwise a waiter matches when its positive
            // number, as invariant digits, starts with the query, or when its name contains the
            // query ignoring case. Example: "1" matches numbers 1, 12 and 105 and any name
            // containing "1"; waiters numbered 0 or less can match only by name.
            var q = (_txtNumeroMesero?.Text ?? "").Trim();
            var fuente = _tiendaFiltro is int tienda ? MeserosService.DeLaTienda(_meseros, tienda) : _meseros;
            var visibles = fuente.Where(m =>
                q.Length == 0 ||
                (m.Numero > 0 && m.Numero.ToString(CultureInfo.InvariantCulture).StartsWith(q, StringComparison.Ordinal)) ||
                m.Nombre.Contains(q, StringComparison.CurrentCultureIgnoreCase)).ToList();

            // BeginUpdate and EndUpdate keep the list from redrawing once per added row.
            lista.BeginUpdate();
            lista.Items.Clear();
            foreach (var m in visibles)
                lista.Items.Add(new MeseroItem(m));
            lista.EndUpdate();
            // Selecting the first row lets Enter, double-click and Elegir act on the top visible
            // match without touching the list.
            if (lista.Items.Count > 0) lista.SelectedIndex = 0;

            if (_lblSinMeseros != null)
            {
                // With no text, the notice is the store's notice from MeserosService when a store
                // filter is on, and empty otherwise. With text and no match, it is a no-waiter
                // message that mentions the store when a filter is on. In every other case it is
                // empty.
                string aviso;
                if (q.Length == 0)
                    aviso = _tiendaFiltro is int tiendaAviso
                        ? MeserosService.AvisoDeLaTienda(_meseros, tiendaAviso, _meseros.FirstOrDefault(m => m.IdTienda == tiendaAviso)?.Tienda)
                        : "";
                else if (visibles.Count == 0)
                    aviso = "Ningún mesero con ese número o nombre" + (_tiendaFiltro.HasValue ? " en esa tienda." : ".");
                else
                    aviso = "";
                _lblSinMeseros.Text = aviso;
            }
        }

        /// <summary>
        /// Returns the store id from the register configuration, or 0 when it is missing, not
        /// positive or unreadable; callers treat 0 as no store.
        /// </summary>
        private static int TiendaDeLaCaja()
        {
            try
            {
                if (AppConfig.TryGetContextoCajaIni(out _, out int idTienda, out _, out _) && idTienda > 0)
                    return idTienda;
            }
            catch (Exception ex)
            {
                AppLogger.Debug("[IxriZoLogin] tienda de la caja: " + ex.Message);
            }
            return 0;
        }

        /// <summary>
        /// With no row selected nothing happens, so an Enter on an empty list is ignored.
        /// </summary>
        private void TomarMeseroDeLaLista(ListBoxControl lista)
        {
            if (lista.SelectedItem is MeseroItem item)
                TomarMesero(item.Mesero);
        }

        /// <summary>
        /// Caches the module setting for 60 seconds across all login forms. A read that throws is
        /// logged and cached as false for the same 60 seconds, so the panel stays hidden until the
        /// next read. Example: a read at time t is reused until t + 60 s.
        /// </summary>
        internal static bool RestauranteEncendido()
        {
            if (_restauranteCache.HasValue && DateTime.UtcNow < _restauranteCacheHasta)
                return _restauranteCache.Value;

            bool encendido;
            try
            {
                encendido = ModulosConfig.UsaRestaurante;
            }
            catch (Exception ex)
            {
                AppLogger.Debug("[IxriZoLogin] restaurante: " + ex.Message);
                encendido = false;
            }

            _restauranteCache = encendido;
            _restauranteCacheHasta = DateTime.UtcNow.AddSeconds(60);
            return encendido;
        }

        /// <summary>Quita la zona de meseros y la vuelve a armar con la lista recién leída.</summary>
        private void RefrescarBotonesMeseros()
        {
            // Set first so the rebuild below, or the next form's load, reads the list again
            // instead of the cached one.
            _forzarLista = true;
            if (_pnlMeseros != null)
            {
                Controls.Remove(_pnlMeseros);
                // Disposing the panel disposes its children, so every field pointing into it is
                // nulled. The form returns to its base size so the rebuild computes its layout
                // from that size.
                _pnlMeseros.Dispose();
                _pnlMeseros = null;
                _txtNumeroMesero = null;
                _lstMeseros = null;
                _lblSinMeseros = null;
                if (_clientSizeSinMeseros is Size tamaño)
                    ClientSize = tamaño;
            }
            InicializarBotonesMeseros();
        }

        private void TomarMesero(MeserosService.MeseroLogin m)
        {
            // Fills in the waiter's login name and clears any previous password. Outside touch
            // mode the user types the password and presses Aceptar; in touch mode the password is
            // asked for at once and the login runs.
            txtUsuario.Text = m.Usuario;
            txtPassword.Text = string.Empty;
            txtPassword.Focus();
            if (!_touch) return;
            PedirYEntrar(m.Nombre);
        }

        /// <summary>
        /// Returns null when the alphanumeric keyboard is cancelled. PedirYEntrar treats null and
        /// empty alike as a cancellation.
        /// </summary>
        private string PedirContrasenaTouch(string nombre)
        {
            // Con la clave numérica activa, la contraseña entra con el teclado numérico.
            if (ClaveNumericaConfig.Encendida)
                return FrmTecladoNumerico.PedirClave(this, "Clave de " + nombre, ClaveNumericaConfig.Digitos);

            using var frm = new FrmTecladoAlfanumerico("", "Contraseña de " + nombre, enmascarar: true);
            return frm.ShowDialog(this) == DialogResult.OK ? frm.Texto : null;
        }

        /// <summary>Pide la contraseña y, si la dan, hace el login.</summary>
        private void PedirYEntrar(string nombre)
        {
            var clave = PedirContrasenaTouch(nombre);
            if (string.IsNullOrEmpty(clave)) return;
            txtPassword.Text = clave;
            // Calling the Aceptar handler directly sends touch and waiter logins through the same
            // lockout check, failed-attempt count and audit as a typed login.
            simpleButton1_Click(simpleButton1, EventArgs.Empty);
        }

        /// <summary>Con el modo touch activo: campos y botones grandes y un botón de teclado en pantalla
        /// junto a cada campo.</summary>
        private void InicializarLoginTouch()
        {
            // Everything below runs only in touch mode. It moves the designer controls and resizes
            // the form, so it must run after InitializeComponent and InicializarBotonHuella.
            if (!ModoTouch.Activo) return;
            _touch = true;
            var grande = new Font("Segoe UI", 14f);
            var titulo = new Font("Segoe UI", 11f, FontStyle.Bold);

            labelControl1.Appearance.Font = titulo;
            labelControl1.Appearance.Options.UseFont = true;
            labelControl1.Location = new Point(30, 18);

            txtUsuario.Location = new Point(30, 44);
            txtUsuario.Size = new Size(330, 36);
            txtUsuario.Properties.Appearance.Font = grande;
            txtUsuario.Properties.Appearance.Options.UseFont = true;

            labelControl2.Appearance.Font = titulo;
            labelControl2.Appearance.Options.UseFont = true;
            labelControl2.Location = new Point(30, 92);

            txtPassword.Location = new Point(30, 118);
            txtPassword.Size = new Size(330, 36);
            txtPassword.Properties.Appearance.Font = grande;
            txtPassword.Properties.Appearance.Options.UseFont = true;

            // The keyboard buttons sit at x 368, just right of the 330-wide fields that run from x
            // 30 to 360. Clicking a field itself opens the same keyboard.
            Controls.Add(CrearBotonTeclado(new Point(368, 44), () => AbrirTecladoLogin(txtUsuario, "Usuario", false)));
            Controls.Add(CrearBotonTeclado(new Point(368, 118), () => AbrirTecladoLogin(txtPassword, "Contraseña", true)));
            txtUsuario.Click += (_, __) => AbrirTecladoLogin(txtUsuario, "Usuario", false);
            txtPassword.Click += (_, __) => AbrirTecladoLogin(txtPassword, "Contraseña", true);

            simpleButton1.Location = new Point(30, 176);
            simpleButton1.Size = new Size(200, 58);
            TemaTouch.Estilo(simpleButton1, TemaTouch.Exito, Color.White, 14f);
            simpleButton2.Location = new Point(250, 176);
            simpleButton2.Size = new Size(180, 58);
            TemaTouch.Estilo(simpleButton2, TemaTouch.Neutro, TemaTouch.Texto, 14f);

            // Example: the main buttons occupy y 176 to 234. With the fingerprint button shown, y
            // moves from 246 to 298 and the form becomes 470x350; without it the form is 470x298.
            var y = 246;
            if (_btnHuella != null && _huellaVisible)
            {
                _btnHuella.Location = new Point(30, y);
                _btnHuella.Size = new Size(400, 44);
                TemaTouch.Estilo(_btnHuella, TemaTouch.Acento, Color.White, 12f);
                y += 52;
            }

            simpleButton3.Location = new Point(30, y);
            simpleButton3.Size = new Size(400, 40);
            TemaTouch.Estilo(simpleButton3, TemaTouch.Neutro, TemaTouch.Texto, 11f);

            ClientSize = new Size(470, y + 52);
            StartPosition = FormStartPosition.CenterScreen;
        }

        private SimpleButton CrearBotonTeclado(Point loc, Action accion)
        {
            var btn = new SimpleButton { Text = "⌨", Location = loc, Size = new Size(72, 40) };
            TemaTouch.Estilo(btn, TemaTouch.Neutro, TemaTouch.Texto, 15f);
            btn.ToolTip = "Teclado en pantalla";
            btn.Click += (_, __) => accion();
            return btn;
        }

        /// <summary>
        /// A cancelled numeric pad returns null and leaves the field unchanged. The alphanumeric
        /// keyboard opens with the field's current text and writes back only on OK.
        /// </summary>
        private void AbrirTecladoLogin(TextEdit campo, string titulo, bool enmascarar)
        {
            // Con la clave numérica activa la CONTRASEÑA se captura con el teclado numérico.
            if (enmascarar && ClaveNumericaConfig.Encendida)
            {
                var clave = FrmTecladoNumerico.PedirClave(this, titulo, ClaveNumericaConfig.Digitos);
                if (clave != null) campo.Text = clave;
                return;
            }

            using var frm = new FrmTecladoAlfanumerico(campo.Text, titulo, enmascarar);
            if (frm.ShowDialog(this) == DialogResult.OK) campo.Text = frm.Texto;
        }

        /// <summary>Agrega el botón de login por huella (visible solo si hay un proveedor configurado).</summary>
        private void InicializarBotonHuella()
        {
            try
            {
                // Placed 8 pixels under Aceptar and given its size; the fallbacks apply only when
                // Aceptar is null. Visibility is decided once here from the configured provider
                // and kept in _huellaVisible for the touch layout.
                _btnHuella = new SimpleButton
                {
                    Text = "🔒 Huella",
                    Name = "btnHuella",
                    Size = simpleButton1?.Size ?? new Size(120, 30)
                };

                if (simpleButton1 != null)
                {
                    _btnHuella.Location = new Point(
                        simpleButton1.Left,
                        simpleButton1.Bottom + 8);
                }

                _btnHuella.Click += BtnHuella_Click;

                _huellaVisible = FingerprintProviderFactory.HayProveedorConfigurado();
                _btnHuella.Visible = _huellaVisible;

                Controls.Add(_btnHuella);
                _btnHuella.BringToFront();
            }
            catch (Exception ex)
            {
                // Un error aquí jamás tumba el login: el botón simplemente no aparece.
                AppLogger.Debug($"[IxriZoLogin] boton huella: {ex.Message}");
            }
        }

        /// <summary>Login por huella: captura, identifica al usuario que corresponde y entra como él.</summary>
        private void BtnHuella_Click(object sender, EventArgs e)
        {
            // A password-only identification ignores the button even if it is shown.
            if (_identificar?.SoloContrasena == true) return;

            try
            {
                var provider = FingerprintProviderFactory.Crear();
                if (!provider.Disponible)
                {
                    XtraMessageBox.Show(
                        "Lector de huella no disponible.\n" +
                        $"Proveedor configurado: {provider.Nombre}.\n\n" +
                        "Configure el lector en Configuración del sistema y verifique que el SDK/driver esté instalado.",
                        "Huella", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }

                // Candidates are filtered by the provider's template format before capture, so the
                // reader is not used when there is nothing to compare against.
                var candidatos = HuellaService.ObtenerActivos(provider.Formato);
                if (candidatos.Count == 0)
                {
                    XtraMessageBox.Show("No hay huellas registradas. Enrole la huella de un usuario primero.",
                        "Huella", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }

                var captura = provider.Capturar();
                if (!captura.Ok)
                {
                    XtraMessageBox.Show(captura.Error, "Huella", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }

                var id = provider.Identificar(captura.Template, candidatos);
                // A match must carry a positive user id. A failed or empty match is audited under
                // the marker "(huella)" because no user name is known.
                if (!id.Ok || id.IdUsuario <= 0)
                {
                    AuditLogService.LoginFallido("(huella)", id.Error ?? "Huella no reconocida");
                    XtraMessageBox.Show("Huella no reconocida.", "Acceso denegado", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }

                // The second argument says whether this is identification mode, like the
                // soloIdentificar flag of the password path.
                var login = new AuthService().LoginPorIdUsuario(id.IdUsuario, _identificar != null);
                if (!login.ok || login.usuario == null)
                {
                    XtraMessageBox.Show(
                        login.mensaje,
                        "Acceso denegado", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }

                // From here the fingerprint user goes through the same session steps as a user
                // identified any other way.
                IniciarSesion(login.usuario, "(huella)");
            }
            catch (Exception ex)
            {
                XtraMessageBox.Show($"Error al iniciar sesión con huella: {ex.Message}",
                    "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>Entra ya identificado y pasa a la selección de módulo.</summary>
        private void IniciarSesion(UsuarioActual usuario, string metodo)
        {
            // En modo identificación no se abre el dashboard: se devuelve quién fue.
            if (_identificar != null)
            {
                Identificado(usuario, metodo);
                return;
            }

            // The register context is checked before auditing, so a misconfigured terminal records
            // no successful login and stays on this form.
            if (!AppConfig.TryGetContextoCajaIni(
                    out _,
                    out int idTienda,
                    out _,
                    out string error))
            {
                XtraMessageBox.Show(
                    error,
                    "Configuración requerida",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Warning);
                return;
            }

            // The method label is appended to the user name in the audit entry, giving for example
            // "user (huella)".
            AuditLogService.LoginExitoso(usuario.IdUsuario, usuario.Usuario + " " + metodo);

            // Cambio de contraseña forzado: el usuario debe cambiarla antes de entrar.
            // Si cancela, no se le da acceso.
            if (usuario.PasswordResetRequired)
            {
                using var frmCambio = new FrmCambioPasswordForzado(usuario.IdUsuario, usuario.Usuario);
                if (frmCambio.ShowDialog(this) != DialogResult.OK)
                {
                    XtraMessageBox.Show(
                        "Debe cambiar la contraseña para poder ingresar.",
                        "Cambio de contraseña requerido",
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Warning);
                    return;
                }
                // Cleared in memory only after the change dialog returns OK, so the session that
                // starts below is not asked again.
                usuario.PasswordResetRequired = false;
            }

            // UsuarioActual is set before AlinearCajaSesionConCajaEnUso, which reads it, and
            // before ModuleSelect opens. Hide keeps this form alive for VolverAlLogin, and
            // ShowDialog blocks here until the module selector closes.
            Program.UsuarioActual = usuario;
            Program.UsuarioActual.IdTienda = idTienda;
            AlinearCajaSesionConCajaEnUso();
            Hide();
            new ModuleSelect().ShowDialog();
        }

        /// <summary>Si el programa tiene una caja en uso distinta de la del usuario, la sesión toma esa caja
        /// (y deja vacío su nombre).</summary>
        private static void AlinearCajaSesionConCajaEnUso()
        {
            // Example: Program.IdCaja 3 and a user with no register, read as 0, moves the session
            // to register 3 with an empty register name. A Program.IdCaja of null or 0 leaves the
            // user unchanged.
            var u = Program.UsuarioActual;
            if (u == null) return;
            if (Program.IdCaja is int c && c > 0 && c != u.IdCaja.GetValueOrDefault())
            {
                u.IdCaja = c;
                u.NombreCaja = string.Empty;
            }
        }

        private void simpleButton2_Click(object sender, EventArgs e)
        {
            // Used only in the normal login; ConfigurarIdentificacion replaces this handler so
            // cancelling an identification does not end the program.
            Application.Exit();
        }

        private void simpleButton1_Click(object sender, EventArgs e)
        {
            // The user name is trimmed, but the password is used exactly as typed.
            var usuario = txtUsuario.Text.Trim();
            var password = txtPassword.Text;

            if (string.IsNullOrWhiteSpace(usuario))
            {
                XtraMessageBox.Show("Ingrese su nombre de usuario.", "Requerido", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            // Bloqueo temporal por intentos fallidos: si el usuario está bloqueado, un supervisor
            // con permiso puede desbloquearlo; si no autoriza, se queda bloqueado.
            if (BloqueoIntentosLogin.EstaBloqueado(usuario, out var minutos))
            {
                // The lockout minutes are used only in the message. A cancelled supervisor dialog
                // returns null and leaves the user locked, while an authorization clears the lock
                // and logs the supervisor's id.
                var idSup = SupervisorAuthDialog.AutorizarConUsuario(
                    this,
                    "FUNC_SEG_DESBLOQUEAR_USUARIO",
                    $"Desbloquear al usuario '{usuario}'",
                    $"El usuario '{usuario}' está bloqueado {minutos} minuto(s) por intentos fallidos.");
                if (idSup == null) return;
                BloqueoIntentosLogin.Limpiar(usuario);
                AppLogger.Info($"[IxriZoLogin] Bloqueo de '{usuario}' levantado por el supervisor Id={idSup}");
            }

            try
            {
                // The register context is required in identification mode too; the store id read
                // here is later copied to the session.
                if (!AppConfig.TryGetContextoCajaIni(
                        out int idCaja,
                        out int idTienda,
                        out _,
                        out string error))
                {
                    XtraMessageBox.Show(error, "Configuración requerida", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }

                var auth = new AuthService();
                // Every rejected login, whatever the reason, goes through RegistrarIntentoFallido,
                // which counts the attempt under the trimmed name.
                var login = auth.Login(usuario, password, soloIdentificar: _identificar != null);

                if (!login.ok || login.usuario == null)
                {
                    RegistrarIntentoFallido(usuario, login.mensaje);
                    return;
                }

                // A success resets the failed-attempt count for this name before either the
                // identification path or the session path continues.
                BloqueoIntentosLogin.Limpiar(usuario);

                // En modo identificación no se abre el dashboard: se devuelve quién fue.
                if (_identificar != null)
                {
                    Identificado(login.usuario, $"(contraseña)");
                    return;
                }

                // Audited with the trimmed typed name only, unlike IniciarSesion, which adds a
                // method label.
                AuditLogService.LoginExitoso(login.usuario.IdUsuario, usuario);

                // Cambio de contraseña forzado: el usuario debe cambiarla antes de entrar.
                // Si cancela, no se le da acceso.
                if (login.usuario.PasswordResetRequired)
                {
                    using var frmCambio = new FrmCambioPasswordForzado(login.usuario.IdUsuario, usuario);
                    if (frmCambio.ShowDialog(this) != DialogResult.OK)
                    {
                        XtraMessageBox.Show(
                            "Debe cambiar la contraseña para poder ingresar.",
                            "Cambio de contraseña requerido",
                            MessageBoxButtons.OK,
                            MessageBoxIcon.Warning);
                        return;
                    }
                    login.usuario.PasswordResetRequired = false;
                }

                Program.UsuarioActual = login.usuario;
                Program.UsuarioActual.IdTienda = idTienda;
                AlinearCajaSesionConCajaEnUso();

                Hide();
                new ModuleSelect().ShowDialog();
            }
            catch (Exception ex)
            {
                // Exceptions from authentication, from the forced change and from the module
                // selector while it runs modally all end in this message.
                XtraMessageBox.Show($"Error al iniciar sesión: {ex.Message}",
                    "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        // ── Modo identificación ──

        /// <summary>Adapta la ventana a "identifíquese" y oculta lo de sesión.</summary>
        private void ConfigurarIdentificacion()
        {
            var op = _identificar;

            Text = op.Titulo;
            StartPosition = FormStartPosition.CenterParent;

            // Cancelar cierra sin identificación.
            simpleButton2.Click -= simpleButton2_Click;
            // The designer's handler exits the whole application, so it is removed first. Cancel
            // now only closes this dialog with Cancel, which Identificar turns into null, and
            // CancelButton makes Escape do the same.
            simpleButton2.Click += (_, _) => { DialogResult = DialogResult.Cancel; Close(); };
            CancelButton = simpleButton2;

            // En la identificación no se configura la conexión.
            simpleButton3.Visible = false;
            // In a password-only identification the fingerprint button is hidden, and its click
            // handler also refuses to run.
            if (op.SoloContrasena && _btnHuella != null) _btnHuella.Visible = false;

            // Usuario esperado: el nombre queda fijo y el foco va a la contraseña.
            if (!string.IsNullOrWhiteSpace(op.UsuarioEsperado))
            {
                txtUsuario.Text = op.UsuarioEsperado;
                txtUsuario.Properties.ReadOnly = true;
                // Focus and the touch password prompt wait for Shown, because the form must be on
                // screen before the password field can take focus and before the prompt opens over
                // it.
                Shown += (_, _) =>
                {
                    txtPassword.Focus();
                    if (_touch)
                        PedirYEntrar(op.UsuarioEsperado);
                };
            }

            // Botón "Supervisor…" si hay permiso que pedir.
            if (!string.IsNullOrWhiteSpace(op.PermisoSupervisor))
                AgregarBotonSupervisor(op);
        }

        private void AgregarBotonSupervisor(OpcionesIdentificacion op)
        {
            // Takes the place of the connection button, which identification mode hides. A height
            // of 40 is what the touch layout gives that button, against 30 from the designer, so
            // the touch style follows touch mode.
            _btnSupervisor = new SimpleButton
            {
                Text = "🛡 Supervisor…",
                Name = "btnSupervisor",
                Location = simpleButton3.Location,
                Size = simpleButton3.Size
            };
            if (simpleButton3.Height >= 40)
                TemaTouch.Estilo(_btnSupervisor, TemaTouch.Neutro, TemaTouch.Texto, 11f);

            _btnSupervisor.Click += (_, _) =>
            {
                // Si la sesión actual ya tiene el permiso, no se pide nada más.
                if (RoleGuard.HasPermission(op.PermisoSupervisor))
                {
                    AutorizadoPorSupervisor = true;
                    // An id of 0 tells the caller that no separate supervisor signed in, because
                    // the current session already had the permission.
                    IdSupervisorAutorizo = 0;
                    DialogResult = DialogResult.OK;
                    Close();
                    return;
                }

                var idSup = SupervisorAuthDialog.AutorizarConUsuario(
                    this,
                    op.PermisoSupervisor,
                    op.DescripcionSupervisor ?? op.Titulo);
                // Null or a non-positive id means no authorization, and the dialog stays open.
                if (idSup == null || idSup <= 0) return;

                AutorizadoPorSupervisor = true;
                IdSupervisorAutorizo = idSup.Value;
                DialogResult = DialogResult.OK;
                Close();
            };

            Controls.Add(_btnSupervisor);
            _btnSupervisor.BringToFront();
        }

        /// <summary>Un usuario se identificó: que sea el esperado, y entregar el resultado.</summary>
        private void Identificado(UsuarioActual usuario, string metodo)
        {
            var op = _identificar;

            // Forzar la identificación a un usuario concreto.
            if (!string.IsNullOrWhiteSpace(op.UsuarioEsperado) &&
                !string.Equals(usuario.Usuario, op.UsuarioEsperado, StringComparison.OrdinalIgnoreCase))
            {
                XtraMessageBox.Show($"Se esperaba a {op.UsuarioEsperado}. Identifíquese como {op.UsuarioEsperado}" +
                                    (string.IsNullOrWhiteSpace(op.PermisoSupervisor) ? "." : " o use el botón «Supervisor»."),
                    "Acceso", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            // Cambio de contraseña forzado también en la identificación.
            if (usuario.PasswordResetRequired)
            {
                using var frmCambio = new FrmCambioPasswordForzado(usuario.IdUsuario, usuario.Usuario);
                if (frmCambio.ShowDialog(this) != DialogResult.OK) return; // canceló: no se identifica
                usuario.PasswordResetRequired = false;
            }

            // The audit entry carries the method and the dialog's title, so an identification can
            // be told apart from a full login.
            AuditLogService.LoginExitoso(usuario.IdUsuario, $"{usuario.Usuario} {metodo} — identificación: {op.Titulo}");
            UsuarioIdentificado = usuario;
            // Setting DialogResult ends the ShowDialog in Identificar, which then reads
            // UsuarioIdentificado.
            DialogResult = DialogResult.OK;
            Close();
        }

        private void RegistrarIntentoFallido(string usuario, string motivo)
        {
            // RegistrarFallo returns the attempt count, whether this attempt locked the user and
            // the attempts left. A failure that does not lock shows the reason and the remaining
            // count; a locking failure shows the count and the 15-minute message instead of the
            // reason. The audit entry carries the reason and attempt number in both cases.
            var (intentos, bloqueado, restantes) = BloqueoIntentosLogin.RegistrarFallo(usuario);

            string detalle = bloqueado
                ? $"Acceso denegado.\n\nDemasiados intentos fallidos ({intentos}).\n" +
                  "El usuario quedará bloqueado 15 minutos."
                : $"{motivo}\n\nIntentos restantes antes del bloqueo temporal: {restantes}.";

            AuditLogService.LoginFallido(
                usuario,
                $"{motivo} — intento #{intentos}");

            XtraMessageBox.Show(
                detalle,
                "Acceso denegado",
                MessageBoxButtons.OK,
                MessageBoxIcon.Warning);
        }

        private void simpleButton3_Click(object sender, EventArgs e)
        {
            using var frm = new ConfiguracionFrm { SoloConexion = true };
            frm.ShowDialog(this);
            // The connection string is reloaded after the dialog closes, whichever button closed
            // it.
            ConexionCentral.RecargarCadenaConexion();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
                components.Dispose();
            base.Dispose(disposing);
        }

        /// <summary>
        /// Builds the base form at 272x212. InicializarLoginTouch and the waiter panel later move
        /// and resize these controls, and this size is the one the waiter panel remembers when
        /// touch mode is off.
        /// </summary>
        private void InitializeComponent()
        {
            labelControl1 = new LabelControl();
            txtUsuario = new TextEdit();
            txtPassword = new TextEdit();
            labelControl2 = new LabelControl();
            simpleButton1 = new SimpleButton();
            simpleButton2 = new SimpleButton();
            simpleButton3 = new SimpleButton();
            ((System.ComponentModel.ISupportInitialize)txtUsuario.Properties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)txtPassword.Properties).BeginInit();
            SuspendLayout();
            // 
            // labelControl1
            // 
            labelControl1.Appearance.Font = new Font("Tahoma", 8.25f, FontStyle.Bold);
            labelControl1.Appearance.Options.UseFont = true;
            labelControl1.Location = new Point(40, 12);
            labelControl1.Name = "labelControl1";
            labelControl1.Size = new Size(46, 13);
            labelControl1.TabIndex = 0;
            labelControl1.Text = "Usuario:";
            // 
            // txtUsuario
            // 
            txtUsuario.Location = new Point(40, 31);
            txtUsuario.Name = "textEdit1";
            txtUsuario.Size = new Size(187, 20);
            txtUsuario.TabIndex = 1;
            // 
            // txtPassword
            // 
            txtPassword.Location = new Point(40, 82);
            txtPassword.Name = "textEdit2";
            txtPassword.Properties.PasswordChar = '*';
            txtPassword.Size = new Size(187, 20);
            txtPassword.TabIndex = 3;
            // 
            // labelControl2
            // 
            labelControl2.Appearance.Font = new Font("Tahoma", 8.25f, FontStyle.Bold);
            labelControl2.Appearance.Options.UseFont = true;
            labelControl2.Location = new Point(40, 63);
            labelControl2.Name = "labelControl2";
            labelControl2.Size = new Size(57, 13);
            labelControl2.TabIndex = 2;
            labelControl2.Text = "Password:";
            // 
            // simpleButton1
            // 
            simpleButton1.Location = new Point(8, 126);
            simpleButton1.Name = "simpleButton1";
            simpleButton1.Size = new Size(111, 38);
            simpleButton1.TabIndex = 4;
            simpleButton1.Text = "Aceptar";
            simpleButton1.Click += simpleButton1_Click;
            // 
            // simpleButton2
            // 
            simpleButton2.Location = new Point(144, 126);
            simpleButton2.Name = "simpleButton2";
            simpleButton2.Size = new Size(111, 38);
            simpleButton2.TabIndex = 5;
            simpleButton2.Text = "Cancelar";
            simpleButton2.Click += simpleButton2_Click;
            // 
            // simpleButton3
            // 
            simpleButton3.Location = new Point(8, 168);
            simpleButton3.Name = "simpleButton3";
            simpleButton3.Size = new Size(247, 30);
            simpleButton3.TabIndex = 6;
            simpleButton3.Text = "Configurar conexión BD";
            simpleButton3.Click += simpleButton3_Click;
            // 
            // IxriZoLogin
            // 
            AutoScaleDimensions = new SizeF(6f, 13f);
            AutoScaleMode = AutoScaleMode.Font;
            ClientSize = new Size(272, 212);
            ControlBox = false;
            Controls.Add(simpleButton3);
            Controls.Add(simpleButton2);
            Controls.Add(simpleButton1);
            Controls.Add(txtPassword);
            Controls.Add(labelControl2);
            Controls.Add(txtUsuario);
            Controls.Add(labelControl1);
            IconOptions.Image = Properties.Resources.Icono;
            Name = "IxriZoLogin";
            StartPosition = FormStartPosition.CenterScreen;
            Text = "IxriZo - Login";
            ((System.ComponentModel.ISupportInitialize)txtUsuario.Properties).EndInit();
            ((System.ComponentModel.ISupportInitialize)txtPassword.Properties).EndInit();
            ResumeLayout(false);
            PerformLayout();
        }

        /// <summary>Qué se pide en el modo identificación.</summary>
        public sealed record OpcionesIdentificacion(
            string Titulo,
            string UsuarioEsperado,
            string PermisoSupervisor,
            string DescripcionSupervisor,
            bool SoloContrasena = false);

        /// <summary>Quién se identificó, o si lo autorizó un supervisor y cuál.</summary>
        public sealed record ResultadoIdentificacion(UsuarioActual Usuario, bool PorSupervisor, int IdSupervisor);

        /// <summary>
        /// A combo entry that shows its text through ToString and carries the store id that becomes
        /// _tiendaFiltro when it is selected.
        /// </summary>
        private sealed class TiendaItem
        {
            private readonly string _texto;
            public int? Id { get; }

            public TiendaItem(int? id, string texto)
            {
                Id = id;
                _texto = texto;
            }

            public override string ToString() => _texto;
        }

        private sealed class MeseroItem
        {
            public MeserosService.MeseroLogin Mesero { get; }

            public MeseroItem(MeserosService.MeseroLogin m)
            {
                Mesero = m;
            }

            /// <summary>
            /// Example: number 7 gives "7" padded to four characters, then a space and the name. A
            /// waiter without a positive number gets five spaces, so its name starts at the same
            /// character position as the numbered rows.
            /// </summary>
            public override string ToString()
            {
                if (Mesero.Numero <= 0) return "     " + Mesero.Nombre;
                return $"{Mesero.Numero,-4} {Mesero.Nombre}";
            }
        }
    }
}
