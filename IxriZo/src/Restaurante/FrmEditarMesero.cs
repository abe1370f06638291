/*
 * Creates or edits one waiter in a modal dialog whose fields adapt to what the database supports.
 * On Load it asks MeserosService whether the users model exists and, when an id was given, reads
 * the waiter's record. AcomodarSegunModelo then picks the visible fields and AcomodarTienda fills
 * the store selector; the help text both leave behind becomes the base that the duplicate-username
 * warning is prepended to. Leaving the name field proposes a username, and leaving the username
 * field checks it against existing users. Guardar validates the name and the store, sends only the
 * visible fields through MeserosService.GuardarMesero, and closes with OK only if that call
 * returns.
 */
using System;
using System.ComponentModel;
using System.Data;
using System.Drawing;
using System.Globalization;
using System.Windows.Forms;
using DevExpress.Utils;
using DevExpress.XtraEditors;
using DevExpress.XtraEditors.Controls;
using IxriZo.Core.Restaurante;
using IxriZo.Restaurante;

namespace IxriZo.Restaurante
{
    // Alta y edición del mesero. Con el modelo de meseros como usuarios, cada mesero es un usuario del
    // sistema: nombre completo, usuario y contraseña inicial, y su tienda. Una base sin ese modelo se
    // queda con el código PIN. La lógica vive en MeserosService.
    public sealed class FrmEditarMesero : XtraForm
    {
        /// <summary>
        /// Null for a new waiter; otherwise it is the key read on load and passed back inside
        /// DatosMesero.
        /// </summary>
        private readonly int? _id;
        private bool _modelo;
        /// <summary>
        /// Stays null for a new waiter, so every read goes through null-conditional access except
        /// the branch that already knows the waiter has a user.
        /// </summary>
        private MeserosService.FichaMesero _ficha;
        /// <summary>
        /// Raised while the proposer writes the username so AvisarSiUsuarioExiste skips its check;
        /// the proposer then runs that check itself once.
        /// </summary>
        private bool _proponiendo;
        /// <summary>
        /// Set in AcomodarTienda and read again by Guardar to decide whether the store is validated
        /// and sent, and whether the all-stores flag is sent or left null.
        /// </summary>
        private bool _conTienda;
        private bool _conTodas;
        /// <summary>
        /// Help text as left by the layout methods; the warning is always built on this base, so
        /// repeated checks never stack warnings.
        /// </summary>
        private string _ayudaBase = "";
        /// <summary>
        /// A username field still holding this value counts as untouched and may be replaced when
        /// the name changes.
        /// </summary>
        private string _ultimaPropuesta = "";

        private IContainer components;
        private TableLayoutPanel tlpCampos;
        private LabelControl lblNombre;
        private TextEdit txtNombre;
        private LabelControl lblApellidos;
        private TextEdit txtApellidos;
        private LabelControl lblUsuario;
        private TextEdit txtUsuario;
        private LabelControl lblContrasena;
        private TextEdit txtContrasena;
        private LabelControl lblCodigo;
        private TextEdit txtCodigo;
        private LabelControl lblTienda;
        private LookUpEdit lueTienda;
        private CheckEdit chkTodasTiendas;
        private CheckEdit chkActivo;
        private LabelControl lblAyuda;
        private FlowLayoutPanel pnlBotones;
        private SimpleButton btnCancelar;
        private SimpleButton btnGuardar;
        private SimpleButton btnRestablecer;

        /// <summary>
        /// All database reads wait for Load, whose failure closes the dialog with Cancel.
        /// </summary>
        public FrmEditarMesero(int? id)
        {
            _id = id;
            InitializeComponent();
            ConfigurarUi();
        }

        private void ConfigurarUi()
        {
            Text = _id is null ? "Nuevo mesero" : "Editar mesero";
            chkActivo.Checked = true;
            btnRestablecer.Visible = false;
            Load += FrmEditarMesero_Load;
            // Both checks run on Leave rather than on each keystroke, so the existence query runs
            // once per visit to the field.
            txtNombre.Leave += (_, _) => ProponerUsuarioSiHaceFalta();
            txtUsuario.Leave += (_, _) => AvisarSiUsuarioExiste();
        }

        // Propone un usuario a partir del nombre mientras el campo esté vacío o conserve la última propuesta.
        private void ProponerUsuarioSiHaceFalta()
        {
            // Nothing is proposed when the field is hidden (kiosk, platforms, PIN layout) or
            // read-only (waiter already has a user).
            if (!txtUsuario.Visible || txtUsuario.Properties.ReadOnly)
                return;
            string actual = (txtUsuario.Text ?? "").Trim();
            // Text the user typed over a proposal differs from _ultimaPropuesta and is kept;
            // clearing the field lets proposals resume.
            if (actual.Length > 0 && actual != _ultimaPropuesta)
                return;
            string propuesta = AltaMesero.ProponerUsuario(txtNombre.Text);
            // An empty proposal leaves the field as it is.
            if (propuesta.Length == 0)
                return;
            _proponiendo = true;
            try
            {
                txtUsuario.Text = propuesta;
                _ultimaPropuesta = propuesta;
            }
            finally
            {
                _proponiendo = false;
            }
            AvisarSiUsuarioExiste();
        }

        /// <summary>
        /// Only warns: it colors the username and prefixes the help text when ExisteUsuario finds
        /// it, but does not block saving. An empty username skips the query and restores the plain
        /// look.
        /// </summary>
        private void AvisarSiUsuarioExiste()
        {
            if (_proponiendo || !txtUsuario.Visible || txtUsuario.Properties.ReadOnly)
                return;
            string usuario = (txtUsuario.Text ?? "").Trim();
            bool existe = usuario.Length > 0 && MeserosService.ExisteUsuario(usuario);
            txtUsuario.Properties.Appearance.ForeColor = existe ? Color.FromArgb(192, 57, 43) : Color.Empty;
            // UseForeColor follows the result, so an unused name goes back to the default color.
            txtUsuario.Properties.Appearance.Options.UseForeColor = existe;
            lblAyuda.Text = existe
                ? "⚠ El usuario «" + usuario + "» ya existe: elija otro.\n" + _ayudaBase
                : _ayudaBase;
        }

        private void FrmEditarMesero_Load(object sender, EventArgs e)
        {
            try
            {
                // Which layout applies depends on this flag, so it is read before anything is
                // placed in the fields.
                _modelo = MeserosService.ModeloUsuariosDisponible();
                if (_id is int id)
                {
                    _ficha = MeserosService.LeerFicha(id);
                    // A record that no longer exists cancels the dialog instead of opening an
                    // empty form for that id.
                    if (_ficha is null)
                    {
                        XtraMessageBox.Show("Ese mesero ya no existe.", "Mesero",
                            MessageBoxButtons.OK, MessageBoxIcon.Warning);
                        DialogResult = DialogResult.Cancel;
                        Close();
                        return;
                    }
                    txtNombre.Text = _ficha.Nombre;
                    txtApellidos.Text = _ficha.Apellidos;
                    // A null PIN or username becomes empty text.
                    txtCodigo.Text = _ficha.CodigoPinLegado ?? "";
                    chkActivo.Checked = _ficha.Activo;
                    txtUsuario.Text = _ficha.Usuario ?? "";
                }
                // Order matters: AcomodarSegunModelo sets visibility and help text, AcomodarTienda
                // relies on _modelo and _ficha, and only then is the final help text captured.
                AcomodarSegunModelo();
                AcomodarTienda();
                _ayudaBase = lblAyuda.Text;
            }
            catch (Exception ex)
            {
                // Any failure while loading ends with Cancel, so the caller never receives OK from
                // a half-loaded form.
                XtraMessageBox.Show(ex.Message, "Mesero", MessageBoxButtons.OK, MessageBoxIcon.Error);
                DialogResult = DialogResult.Cancel;
                Close();
            }
        }

        // La tienda sólo se pide con el modelo de usuarios y si la base la soporta; el kiosko y el
        // mesero de plataformas sin usuario no la llevan.
        private void AcomodarTienda()
        {
            // A waiter linked to a user counts as a person even when flagged kiosk or platforms,
            // the same rule AcomodarSegunModelo applies.
            bool tieneUsuario = (_ficha?.IdUsuario ?? 0) > 0;
            bool especial = ((_ficha?.EsKiosko ?? false) || (_ficha?.EsPlataformas ?? false)) && !tieneUsuario;

            _conTienda = _modelo && !especial && MeserosService.TiendaDeMeseroDisponible();
            Mostrar(lblTienda, lueTienda, _conTienda);
            _conTodas = _conTienda && MeserosService.ColumnaTodasTiendasDisponible();
            chkTodasTiendas.Visible = _conTodas;
            // A new waiter starts unchecked; an existing one shows its stored flag, read only when
            // the column exists.
            chkTodasTiendas.Checked = _conTodas && _id is int idTodas && MeserosService.LeerTodasTiendasDeMesero(idTodas);
            if (!_conTienda)
                return;

            var tiendas = new DataTable();
            tiendas.Columns.Add("IdTienda", typeof(int));
            tiendas.Columns.Add("Nombre", typeof(string));
            foreach (var opcion in MesasTiendaService.TiendasParaSelector(MesasTiendaService.Catalogo.Meseros))
            {
                // Options without an IdTienda are skipped, so the lookup never holds a null key.
                if (opcion.IdTienda is int idOpcion)
                    tiendas.Rows.Add(idOpcion, opcion.Nombre);
            }
            lueTienda.Properties.DataSource = tiendas;

            // A new waiter defaults to Program.IdTienda; an existing one uses its stored store,
            // which may be null.
            int? actual = _id is int idMesero ? MeserosService.LeerTiendaDeMesero(idMesero) : Program.IdTienda;
            bool encontrada = false;
            foreach (DataRow fila in tiendas.Rows)
            {
                if (actual is int buscada && Convert.ToInt32(fila["IdTienda"]) == buscada)
                {
                    encontrada = true;
                    break;
                }
            }
            // Si la tienda que ya tiene no sale en la lista, se agrega para no perderla al guardar.
            if (!encontrada && _id is not null && actual is int propia && propia > 0)
            {
                string nombre = MesasTiendaService.NombreTienda(propia);
                // Example: store 7 missing from the list and with no name is added as "Tienda 7
                // (la que tiene)".
                if (nombre.Length == 0)
                    nombre = "Tienda " + propia.ToString(CultureInfo.InvariantCulture);
                tiendas.Rows.Add(propia, nombre + " (la que tiene)");
                encontrada = true;
            }
            // When no listed store matches, the lookup shows its NullText prompt, and ValidarFicha
            // decides on save whether that is allowed.
            lueTienda.EditValue = encontrada ? actual : null;
        }

        // Lo que se muestra depende de dos cosas: si la base ya tiene el modelo de meseros como usuarios
        // y si este mesero ya es un usuario. El kiosko y el mesero de plataformas sin usuario sólo
        // admiten cambiar el nombre.
        private void AcomodarSegunModelo()
        {
            bool tieneUsuario = (_ficha?.IdUsuario ?? 0) > 0;
            bool esKiosko = (_ficha?.EsKiosko ?? false) && !tieneUsuario;
            bool esPlataformas = (_ficha?.EsPlataformas ?? false) && !tieneUsuario;

            if (esKiosko)
            {
                Text = "Mesero del kiosko";
                lblNombre.Text = "Nombre:";
                Mostrar(lblApellidos, txtApellidos, false);
                Mostrar(lblUsuario, txtUsuario, false);
                Mostrar(lblContrasena, txtContrasena, false);
                Mostrar(lblCodigo, txtCodigo, false);
                chkActivo.Visible = false;
                btnRestablecer.Visible = false;
                lblAyuda.Text = "Es el mesero del KIOSKO de autoservicio: a él se le atribuyen las órdenes que los clientes hacen en el kiosko. No es una persona, así que no lleva usuario ni contraseña y no se da de baja. Se le puede cambiar el nombre: el kiosko lo encuentra por su clave, no por su nombre.";
                return;
            }
            if (esPlataformas)
            {
                Text = "Mesero de plataformas";
                lblNombre.Text = "Nombre:";
                Mostrar(lblApellidos, txtApellidos, false);
                Mostrar(lblUsuario, txtUsuario, false);
                Mostrar(lblContrasena, txtContrasena, false);
                Mostrar(lblCodigo, txtCodigo, false);
                chkActivo.Visible = false;
                btnRestablecer.Visible = false;
                lblAyuda.Text = "Es el mesero de PLATAFORMAS: a él se le atribuyen las órdenes de Rappi, DiDi Food y Uber Eats que la caja acepta. No es una persona, así que no lleva usuario ni contraseña, no comisiona y no se da de baja; quién aceptó cada orden queda en su bitácora. Se le puede cambiar el nombre: la caja lo encuentra por su clave, no por su nombre.";
                return;
            }
            // Only ordinary waiters reach this point. Without the users model they keep the
            // surname and PIN layout.
            if (!_modelo)
            {
                lblNombre.Text = "Nombre:";
                Mostrar(lblApellidos, txtApellidos, true);
                Mostrar(lblUsuario, txtUsuario, false);
                Mostrar(lblContrasena, txtContrasena, false);
                Mostrar(lblCodigo, txtCodigo, true);
                btnRestablecer.Visible = false;
                lblAyuda.Text = "Esta base no tiene el modelo de meseros como usuarios: el mesero se identifica en el piso con su código PIN.";
                return;
            }

            // In the users model the single name field holds the full name. The PIN field is
            // hidden, so Guardar sends the PIN as null.
            lblNombre.Text = "Nombre completo:";
            Mostrar(lblApellidos, txtApellidos, false);
            Mostrar(lblCodigo, txtCodigo, false);
            Mostrar(lblUsuario, txtUsuario, true);
            if (!tieneUsuario)
            {
                // Todavía no entra al sistema: se captura usuario y contraseña.
                txtUsuario.Properties.ReadOnly = false;
                lblContrasena.Text = "Contraseña inicial:";
                Mostrar(lblContrasena, txtContrasena, true);
                btnRestablecer.Visible = false;
                lblAyuda.Text = _id is null
                    ? "Un mesero es un usuario del sistema: entra con este usuario y contraseña (o con su huella), llega directo al plano de mesas y sus permisos son los de su rol Mesero más lo que se le conceda o quite en Permisos por mesero. La contraseña es temporal: la cambia la primera vez que entra."
                    : "Este mesero todavía no tiene usuario: capture uno para que pueda entrar al sistema y aparecer en la ventana de inicio. La contraseña es temporal: la cambia la primera vez que entra.";
            }
            else
            {
                // Once created the username can't be changed, and the password stays hidden until
                // Restablecer shows it, so by default no password is sent.
                txtUsuario.Properties.ReadOnly = true;
                lblContrasena.Text = "Contraseña temporal:";
                Mostrar(lblContrasena, txtContrasena, false);
                btnRestablecer.Visible = true;
                // _ficha is non-null here because tieneUsuario can only be true when a record was
                // read.
                lblAyuda.Text = "Entra al sistema con el usuario «" + _ficha.Usuario + "». Desmarcar Activo le quita la marca de mesero (el usuario sigue existiendo). Con «Restablecer contraseña…» se le da una temporal que cambia al entrar.";
            }
        }

        /// <summary>
        /// Keeps a label and its field in step; Guardar reads the field's visibility to decide
        /// which values to send.
        /// </summary>
        private static void Mostrar(Control etiqueta, Control campo, bool visible)
        {
            etiqueta.Visible = visible;
            campo.Visible = visible;
        }

        // Para un usuario ya creado: se da una contraseña temporal nueva.
        private void btnRestablecer_Click(object sender, EventArgs e)
        {
            // Showing the field is the whole reset: the temporary password is only sent when
            // Guardar next runs with the field visible.
            Mostrar(lblContrasena, txtContrasena, true);
            btnRestablecer.Visible = false;
            txtContrasena.Focus();
        }

        private void btnGuardar_Click(object sender, EventArgs e)
        {
            string nombre = (txtNombre.Text ?? "").Trim();
            if (nombre.Length == 0)
            {
                XtraMessageBox.Show("El nombre es obligatorio.", "Aviso",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
                txtNombre.Focus();
                return;
            }
            int? idTienda = null;
            // Null when the column doesn't exist, so the flag is not sent.
            bool? todasTiendas = _conTodas ? chkTodasTiendas.Checked : null;
            if (_conTienda)
            {
                object valor = lueTienda.EditValue;
                // An empty lookup gives null or DBNull, which maps to no store before ValidarFicha
                // judges the choice.
                idTienda = valor != null && valor != DBNull.Value
                    ? Convert.ToInt32(valor, CultureInfo.InvariantCulture)
                    : null;
                var veredicto = MeserosPorTienda.ValidarFicha(idTienda, todasTiendas.GetValueOrDefault(), true);
                if (!veredicto.Permitido)
                {
                    XtraMessageBox.Show(veredicto.Explicacion, "Mesero",
                        MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    lueTienda.Focus();
                    return;
                }
            }
            // Hidden username, password and PIN go as null so the service can tell a field that
            // doesn't apply from an empty entry; the surname is sent whether shown or not.
            var datos = new MeserosService.DatosMesero(
                _id, nombre,
                (txtApellidos.Text ?? "").Trim(),
                chkActivo.Checked,
                txtUsuario.Visible ? (txtUsuario.Text ?? "").Trim() : null,
                txtContrasena.Visible ? txtContrasena.Text : null,
                txtCodigo.Visible ? txtCodigo.Text : null);
            try
            {
                MeserosService.GuardarMesero(datos, idTienda, todasTiendas);
                DialogResult = DialogResult.OK;
                Close();
            }
            catch (ArgumentException ex)
            {
                // Argument errors are shown as warnings and the dialog stays open for correction.
                XtraMessageBox.Show(ex.Message, "Mesero", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
            catch (Microsoft.Data.SqlClient.SqlException ex) when (ex.Number is 2627 or 2601)
            {
                // Only these two server error numbers get the PIN message; other SQL errors reach
                // the generic handler. In all three catch cases the dialog stays open.
                XtraMessageBox.Show("El código PIN ya está en uso por otro mesero.", "Aviso",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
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
        /// Builds the fixed layout: a two-column table with one row per label and field plus a help
        /// row, and a right-to-left button panel with Guardar as the Accept button and Cancelar as
        /// the Cancel button. The first nine rows autosize and the last stretches, so hiding a
        /// label and field pair collapses its row.
        /// </summary>
        private void InitializeComponent()
        {
            tlpCampos = new TableLayoutPanel();
            lblNombre = new LabelControl();
            txtNombre = new TextEdit();
            lblApellidos = new LabelControl();
            txtApellidos = new TextEdit();
            lblUsuario = new LabelControl();
            txtUsuario = new TextEdit();
            lblContrasena = new LabelControl();
            txtContrasena = new TextEdit();
            lblCodigo = new LabelControl();
            txtCodigo = new TextEdit();
            lblTienda = new LabelControl();
            lueTienda = new LookUpEdit();
            chkTodasTiendas = new CheckEdit();
            chkActivo = new CheckEdit();
            lblAyuda = new LabelControl();
            pnlBotones = new FlowLayoutPanel();
            btnCancelar = new SimpleButton();
            btnGuardar = new SimpleButton();
            btnRestablecer = new SimpleButton();
            ((ISupportInitialize)txtNombre.Properties).BeginInit();
            ((ISupportInitialize)txtApellidos.Properties).BeginInit();
            ((ISupportInitialize)txtUsuario.Properties).BeginInit();
            ((ISupportInitialize)txtContrasena.Properties).BeginInit();
            ((ISupportInitialize)txtCodigo.Properties).BeginInit();
            ((ISupportInitialize)lueTienda.Properties).BeginInit();
            ((ISupportInitialize)chkTodasTiendas.Properties).BeginInit();
            ((ISupportInitialize)chkActivo.Properties).BeginInit();
            tlpCampos.SuspendLayout();
            pnlBotones.SuspendLayout();
            SuspendLayout();

            // tlpCampos
            tlpCampos.ColumnCount = 2;
            tlpCampos.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            tlpCampos.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            tlpCampos.Controls.Add(lblNombre, 0, 0);
            tlpCampos.Controls.Add(txtNombre, 1, 0);
            tlpCampos.Controls.Add(lblApellidos, 0, 1);
            tlpCampos.Controls.Add(txtApellidos, 1, 1);
            tlpCampos.Controls.Add(lblUsuario, 0, 2);
            tlpCampos.Controls.Add(txtUsuario, 1, 2);
            tlpCampos.Controls.Add(lblContrasena, 0, 3);
            tlpCampos.Controls.Add(txtContrasena, 1, 3);
            tlpCampos.Controls.Add(lblCodigo, 0, 4);
            tlpCampos.Controls.Add(txtCodigo, 1, 4);
            tlpCampos.Controls.Add(lblTienda, 0, 5);
            tlpCampos.Controls.Add(lueTienda, 1, 5);
            tlpCampos.Controls.Add(chkTodasTiendas, 1, 6);
            tlpCampos.Controls.Add(chkActivo, 1, 7);
            tlpCampos.Controls.Add(lblAyuda, 0, 8);
            tlpCampos.SetColumnSpan(lblAyuda, 2);
            tlpCampos.Dock = DockStyle.Fill;
            tlpCampos.Location = new Point(0, 0);
            tlpCampos.Name = "tlpCampos";
            tlpCampos.Padding = new Padding(12, 12, 12, 4);
            tlpCampos.RowCount = 10;
            for (int fila = 0; fila < 9; fila++)
                tlpCampos.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            tlpCampos.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
            tlpCampos.Size = new Size(480, 354);
            tlpCampos.TabIndex = 0;

            // lblNombre
            lblNombre.Anchor = AnchorStyles.Left;
            lblNombre.Location = new Point(15, 18);
            lblNombre.Margin = new Padding(3, 6, 8, 6);
            lblNombre.Name = "lblNombre";
            lblNombre.Text = "Nombre completo:";

            // txtNombre
            txtNombre.Anchor = AnchorStyles.Left | AnchorStyles.Right;
            txtNombre.Location = new Point(120, 15);
            txtNombre.Margin = new Padding(3, 3, 3, 3);
            txtNombre.Name = "txtNombre";
            txtNombre.Properties.MaxLength = 100;
            txtNombre.Size = new Size(342, 22);
            txtNombre.TabIndex = 1;

            // lblApellidos
            lblApellidos.Anchor = AnchorStyles.Left;
            lblApellidos.Location = new Point(15, 46);
            lblApellidos.Margin = new Padding(3, 6, 8, 6);
            lblApellidos.Name = "lblApellidos";
            lblApellidos.Text = "Apellidos:";

            // txtApellidos
            txtApellidos.Anchor = AnchorStyles.Left | AnchorStyles.Right;
            txtApellidos.Location = new Point(120, 43);
            txtApellidos.Name = "txtApellidos";
            txtApellidos.Properties.MaxLength = 100;
            txtApellidos.Size = new Size(342, 22);
            txtApellidos.TabIndex = 2;

            // lblUsuario
            lblUsuario.Anchor = AnchorStyles.Left;
            lblUsuario.Location = new Point(15, 74);
            lblUsuario.Margin = new Padding(3, 6, 8, 6);
            lblUsuario.Name = "lblUsuario";
            lblUsuario.Text = "Usuario (con el que entra):";

            // txtUsuario
            txtUsuario.Anchor = AnchorStyles.Left | AnchorStyles.Right;
            txtUsuario.Location = new Point(120, 71);
            txtUsuario.Name = "txtUsuario";
            txtUsuario.Properties.MaxLength = 50;
            txtUsuario.Size = new Size(342, 22);
            txtUsuario.TabIndex = 3;

            // lblContrasena
            lblContrasena.Anchor = AnchorStyles.Left;
            lblContrasena.Location = new Point(15, 102);
            lblContrasena.Margin = new Padding(3, 6, 8, 6);
            lblContrasena.Name = "lblContrasena";
            lblContrasena.Text = "Contraseña inicial:";

            // txtContrasena
            txtContrasena.Anchor = AnchorStyles.Left | AnchorStyles.Right;
            txtContrasena.Location = new Point(120, 99);
            txtContrasena.Name = "txtContrasena";
            txtContrasena.Properties.MaxLength = 100;
            txtContrasena.Properties.PasswordChar = '●';
            txtContrasena.Size = new Size(342, 22);
            txtContrasena.TabIndex = 4;

            // lblCodigo
            lblCodigo.Anchor = AnchorStyles.Left;
            lblCodigo.Location = new Point(15, 130);
            lblCodigo.Margin = new Padding(3, 6, 8, 6);
            lblCodigo.Name = "lblCodigo";
            lblCodigo.Text = "Código PIN:";

            // txtCodigo
            txtCodigo.Anchor = AnchorStyles.Left;
            txtCodigo.Location = new Point(120, 127);
            txtCodigo.Name = "txtCodigo";
            txtCodigo.Properties.MaxLength = 20;
            txtCodigo.Size = new Size(140, 22);
            txtCodigo.TabIndex = 5;

            // lblTienda
            lblTienda.Anchor = AnchorStyles.Left;
            lblTienda.Location = new Point(15, 158);
            lblTienda.Margin = new Padding(3, 6, 8, 6);
            lblTienda.Name = "lblTienda";
            lblTienda.Text = "Tienda:";

            // lueTienda
            lueTienda.Anchor = AnchorStyles.Left | AnchorStyles.Right;
            lueTienda.Location = new Point(120, 155);
            lueTienda.Name = "lueTienda";
            lueTienda.Properties.Columns.AddRange(new[] { new LookUpColumnInfo("Nombre", "Tienda") });
            lueTienda.Properties.DisplayMember = "Nombre";
            lueTienda.Properties.NullText = "(elija la tienda del mesero)";
            lueTienda.Properties.ShowFooter = false;
            lueTienda.Properties.ShowHeader = false;
            lueTienda.Properties.ValueMember = "IdTienda";
            lueTienda.Size = new Size(342, 22);
            lueTienda.TabIndex = 6;
            lueTienda.Properties.Buttons.AddRange(new[] { new EditorButton(ButtonPredefines.Combo) });

            // chkTodasTiendas
            chkTodasTiendas.Anchor = AnchorStyles.Left;
            chkTodasTiendas.Location = new Point(120, 183);
            chkTodasTiendas.Name = "chkTodasTiendas";
            chkTodasTiendas.Properties.Caption = "Disponible en cualquier tienda";
            chkTodasTiendas.Size = new Size(240, 20);
            chkTodasTiendas.TabIndex = 7;
            chkTodasTiendas.ToolTip = "Sale en la lista de meseros de TODAS las cajas, tenga o no tienda propia.";

            // chkActivo
            chkActivo.Anchor = AnchorStyles.Left;
            chkActivo.Location = new Point(120, 209);
            chkActivo.Name = "chkActivo";
            chkActivo.Properties.Caption = "Activo";
            chkActivo.Size = new Size(120, 20);
            chkActivo.TabIndex = 8;

            // lblAyuda
            lblAyuda.Anchor = AnchorStyles.Left | AnchorStyles.Right;
            lblAyuda.Appearance.ForeColor = Color.FromArgb(90, 90, 90);
            lblAyuda.Appearance.Options.UseForeColor = true;
            lblAyuda.Appearance.TextOptions.WordWrap = WordWrap.Wrap;
            lblAyuda.Appearance.Options.UseTextOptions = true;
            lblAyuda.AutoSizeMode = LabelAutoSizeMode.Vertical;
            lblAyuda.Location = new Point(15, 238);
            lblAyuda.Margin = new Padding(3, 10, 3, 3);
            lblAyuda.Name = "lblAyuda";
            lblAyuda.Size = new Size(450, 32);
            lblAyuda.TabIndex = 9;
            lblAyuda.Text = "Un mesero es un usuario del sistema: entra con su usuario y contraseña (o su huella).";

            // pnlBotones
            pnlBotones.Controls.Add(btnCancelar);
            pnlBotones.Controls.Add(btnGuardar);
            pnlBotones.Controls.Add(btnRestablecer);
            pnlBotones.Dock = DockStyle.Bottom;
            pnlBotones.FlowDirection = FlowDirection.RightToLeft;
            pnlBotones.Location = new Point(0, 354);
            pnlBotones.Name = "pnlBotones";
            pnlBotones.Padding = new Padding(8, 6, 8, 8);
            pnlBotones.Size = new Size(480, 50);
            pnlBotones.TabIndex = 1;

            // btnCancelar
            btnCancelar.DialogResult = DialogResult.Cancel;
            btnCancelar.Location = new Point(378, 9);
            btnCancelar.Name = "btnCancelar";
            btnCancelar.Size = new Size(90, 32);
            btnCancelar.TabIndex = 0;
            btnCancelar.Text = "Cancelar";

            // btnGuardar
            btnGuardar.Appearance.BackColor = Color.FromArgb(39, 174, 96);
            btnGuardar.Appearance.ForeColor = Color.White;
            btnGuardar.Appearance.Options.UseBackColor = true;
            btnGuardar.Appearance.Options.UseForeColor = true;
            btnGuardar.Location = new Point(282, 9);
            btnGuardar.Name = "btnGuardar";
            btnGuardar.Size = new Size(90, 32);
            btnGuardar.TabIndex = 1;
            btnGuardar.Text = "Guardar";
            btnGuardar.Click += btnGuardar_Click;

            // btnRestablecer
            btnRestablecer.Location = new Point(110, 9);
            btnRestablecer.Name = "btnRestablecer";
            btnRestablecer.Size = new Size(166, 32);
            btnRestablecer.TabIndex = 2;
            btnRestablecer.Text = "Restablecer contraseña…";
            btnRestablecer.Click += btnRestablecer_Click;

            // FrmEditarMesero
            AcceptButton = btnGuardar;
            CancelButton = btnCancelar;
            ClientSize = new Size(480, 404);
            Controls.Add(tlpCampos);
            Controls.Add(pnlBotones);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            Name = "FrmEditarMesero";
            StartPosition = FormStartPosition.CenterParent;
            Text = "Mesero";
            ((ISupportInitialize)txtNombre.Properties).EndInit();
            ((ISupportInitialize)txtApellidos.Properties).EndInit();
            ((ISupportInitialize)txtUsuario.Properties).EndInit();
            ((ISupportInitialize)txtContrasena.Properties).EndInit();
            ((ISupportInitialize)txtCodigo.Properties).EndInit();
            ((ISupportInitialize)lueTienda.Properties).EndInit();
            ((ISupportInitialize)chkTodasTiendas.Properties).EndInit();
            ((ISupportInitialize)chkActivo.Properties).EndInit();
            tlpCampos.ResumeLayout(false);
            tlpCampos.PerformLayout();
            pnlBotones.ResumeLayout(false);
            ResumeLayout(false);
        }
    }
}
