/*
 * Lets the operator choose which fingerprint reader this register uses, shows whether that reader
 * is available, and enrolls or deletes fingerprints for an active user. On load it reads the saved
 * provider setting and the user list independently and reports any failures together in one
 * message. _proveedorLeido records whether the provider setting was read; saving and the status
 * text depend on it. Enrolling checks, in order, the selected user, the fingerprint table, the
 * reader and the selected user's own password before capturing, then stores the template through
 * HuellaService with an audit note.
 */
using System;
using System.Data;
using System.Drawing;
using System.Windows.Forms;
using Microsoft.Data.SqlClient;
using IxriZo.Configuracion;
using IxriZo.Diagnostico;
using IxriZo.Helpers;
using DevExpress.XtraEditors;
using DevExpress.Utils;
using IxriZo.Ventas;

namespace IxriZo.Security.Huella;

/// <summary>
/// Configuración y enrolamiento de huella digital. Permite elegir el proveedor/lector
/// ("Ninguno", "DigitalPersona", "ZKTeco") y, vía <see cref="FingerprintProviderFactory"/>, capturar y
/// guardar una plantilla para un usuario y eliminar huellas ya registradas.
/// </summary>
public sealed class FrmHuellaConfig : XtraForm
{
    /// <summary>
    /// Set to true only when CargarProveedor read the setting. While it is false, BtnGuardar_Click
    /// does nothing and ActualizarEstado shows a neutral message instead of querying the reader.
    /// </summary>
    private bool _proveedorLeido;

    private System.ComponentModel.IContainer components;
    private TableLayoutPanel tlpRaiz;
    private LabelControl lblProveedor;
    private ComboBoxEdit cmbProveedor;
    private LabelControl lblEstado;
    private LabelControl lblUsuario;
    private LookUpEdit lkpUsuario;
    private FlowLayoutPanel flpHuellas;
    private SimpleButton btnEnrolar;
    private SimpleButton btnEliminar;
    private FlowLayoutPanel flpBotones;
    private SimpleButton btnCerrar;
    private SimpleButton btnGuardar;

    public FrmHuellaConfig()
    {
        // Must run before the layout helper and ConfigurarUi, because both work with controls
        // created here.
        InitializeComponent();
        // Altura mínima ampliada para el editor de rejilla predeterminado.
        IxriZo.Helpers.TablaAcomodo.AjustarRenglonesAlEditor(this);
        ConfigurarUi();
    }

    private void ConfigurarUi()
    {
        // Item positions are meaningful: indexes 0, 1 and 2 are mapped by the switches in
        // BtnGuardar_Click and CargarProveedor. If items are reordered or added, both switches
        // must be changed to match.
        cmbProveedor.Properties.Items.AddRange(new object[]
        {
            "Ninguno",
            "DigitalPersona",
            "ZKTeco"
        });

        TemaTouch.AccionPrincipal(btnGuardar);
        TemaTouch.AccionPeligrosa(btnEliminar);

        // Color del estado inicial: no hay ningún lector evaluado todavía → neutro.
        PintarEstado(lblEstado.Text, IxriZo.Helpers.ColorSemantico.Neutro);
    }

    private void FrmHuellaConfig_Load(object? sender, EventArgs e)
    {
        // Las partes son independientes: una consulta fallida en una no debe tapar a la otra ni
        // dejar el diálogo en blanco en silencio; cada falla se documenta.
        Exception? errorProveedor  = CargarProveedor();
        // The users are loaded even when the provider read failed. ActualizarEstado runs
        // afterwards because it reads the _proveedorLeido flag that CargarProveedor sets.
        Exception? errorUsuarios   = CargarUsuarios();
        ActualizarEstado();

        if (errorProveedor == null && errorUsuarios == null) return;

        var secciones = new System.Collections.Generic.List<string>();
        if (errorProveedor != null)
            secciones.Add("No se pudo consultar qué lector de huella tiene configurado esta caja; " +
                "mientras no se pueda leer, el proveedor no se puede guardar (guardarlo a ciegas " +
                "podría apagar el lector configurado).");
        if (errorUsuarios != null)
            secciones.Add("No se pudo consultar la lista de usuarios; sin ella no se pueden enrolar " +
                "ni eliminar huellas.");
        // The provider exception is reported first. When both loads fail, the users error message
        // is passed as extra detail so it still appears.
        IxriZo.Diagnostico.ErroresUi.Mostrar(this, "FrmHuellaConfig.Load",
            string.Join(Environment.NewLine, secciones),
            errorProveedor ?? errorUsuarios,
            (errorProveedor != null && errorUsuarios != null)
                ? "usuarios: " + errorUsuarios.Message : null);
    }

    /// <summary>
    /// Setting SelectedIndex in CargarProveedor also raises this event. ActualizarEstado does not
    /// read the combo; it asks FingerprintProviderFactory for the reader.
    /// </summary>
    private void CmbProveedor_SelectedIndexChanged(object? sender, EventArgs e) => ActualizarEstado();

    private void BtnCerrar_Click(object? sender, EventArgs e) => Close();

    private void BtnGuardar_Click(object? sender, EventArgs e)
    {
        // Blocks saving when the current setting is unknown or nothing is selected. Either case
        // would otherwise overwrite the stored value.
        if (!_proveedorLeido || cmbProveedor.SelectedIndex < 0) return;

        // Index 0 ("Ninguno") is saved as an empty string, and CargarProveedor reads an empty
        // value back as index 0. For example, index 2 saves "ZKTeco".
        string valor = cmbProveedor.SelectedIndex switch
        {
            1 => "DigitalPersona",
            2 => "ZKTeco",
            _ => string.Empty,
        };

        try
        {
            new ConfigService().Set("HUELLA_PROVEEDOR", valor);
            XtraMessageBox.Show(this, "Proveedor de huella guardado.", "Huella", MessageBoxButtons.OK, MessageBoxIcon.Information);
            // Refreshes the reader status after the new value is saved.
            ActualizarEstado();
        }
        catch (Exception ex)
        {
            ErroresUi.Mostrar(this, "FrmHuellaConfig.Guardar", "No se pudo guardar el proveedor de huella.", ex, null);
        }
    }

    // ------------------------------------------------------------------ carga

    private Exception? CargarProveedor()
    {
        string actual;
        // A null setting becomes an empty string, so the switch below maps it to "Ninguno".
        try { actual = new ConfigService().Get("HUELLA_PROVEEDOR")?.Trim() ?? string.Empty; }
        catch (Exception ex)
        {
            // Con el proveedor sin leer no se puede saber cuál lector está configurado; se deshabilita
            // el guardado para no apagarlo a ciegas, sin tocar lo que esté configurado.
            _proveedorLeido = false;
            btnGuardar.Enabled = false;
            // Clears the selection so the combo does not appear to show a provider that was never
            // read.
            cmbProveedor.SelectedIndex = -1;
            return ex;
        }
        _proveedorLeido = true;
        btnGuardar.Enabled = true;
        // The comparison ignores case and surrounding spaces: " ZKTeco " becomes "zkteco" and maps
        // to index 2. Any unrecognised value maps to 0.
        cmbProveedor.SelectedIndex = actual.ToLowerInvariant() switch
        {
            "digitalpersona" => 1,
            "zkteco"         => 2,
            _                => 0,
        };
        return null;
    }

    private void ActualizarEstado()
    {
        if (!_proveedorLeido)
        {
            PintarEstado("No se pudo consultar el proveedor configurado en esta caja.",
                IxriZo.Helpers.ColorSemantico.Neutro);
            return;
        }

        bool disponible;
        try
        {
            var provider = FingerprintProviderFactory.Crear();
            disponible = provider.Disponible;
            PintarEstado(disponible
                ? "Lector disponible: " + provider.Nombre
                : "Lector no disponible: " + provider.Nombre + ". Instale el SDK o el controlador del " +
                  "lector y reinicie IxriZo.",
                disponible ? IxriZo.Helpers.ColorSemantico.Bueno : IxriZo.Helpers.ColorSemantico.Malo);
        }
        catch (Exception ex)
        {
            // The exception is logged, and the folio returned by Registrar is shown in the label
            // so the log entry can be found.
            string folio = ErroresUi.Registrar("FrmHuellaConfig.ActualizarEstado", ex);
            PintarEstado("No se pudo consultar el estado del lector (folio " + folio + ").",
                IxriZo.Helpers.ColorSemantico.Neutro);
        }
    }

    private void PintarEstado(string texto, Color color)
    {
        lblEstado.Text = texto;
        lblEstado.Appearance.ForeColor = color;
        lblEstado.Appearance.Options.UseForeColor = true;
    }

    /// <summary>
    /// Usuarios activos para el LookUp. Un error, además de deshabilitar enrolar/eliminar, se
    /// devuelve para avisarlo: "no hay usuarios" y "no se pudo leer" exigen acciones distintas.
    /// </summary>
    private Exception? CargarUsuarios()
    {
        try
        {
            using var cn = SqlConnectionFactory.OpenNew();
            // Nombre falls back to the login when it is NULL or empty. Rows whose Activo is NULL
            // are treated as active.
            using var cmd = new SqlCommand(@"
SELECT IdUsuario, LTRIM(RTRIM(ISNULL(NULLIF(Nombre,''), Usuario))) AS Nombre, Usuario
  FROM dbo.Usuarios
 WHERE ISNULL(Activo,1)=1
 ORDER BY Nombre", cn);

            var dt = new DataTable();
            new SqlDataAdapter(cmd).Fill(dt);

            // Adds a computed column, so a row with Nombre "Ana" and Usuario "ana1" shows as "Ana
            // (ana1)". The Contains check prevents adding the column twice.
            if (!dt.Columns.Contains("Display"))
                dt.Columns.Add("Display", typeof(string), "Nombre + ' (' + Usuario + ')'");

            lkpUsuario.Properties.DataSource = dt;
            // Preselects the first user. If the table is empty, EditValue stays unset and the
            // NullText prompt is shown.
            if (dt.Rows.Count > 0) lkpUsuario.EditValue = dt.Rows[0]["IdUsuario"];
            return null;
        }
        catch (Exception ex)
        {
            lkpUsuario.Properties.NullText = "(No se pudo consultar la lista de usuarios)";
            // Se dice en la pantalla, no sólo en el log: de lo contrario "no hay usuarios" y "no se pudo
            // consultar" resultan en la misma pantalla muerta.
            btnEnrolar.Enabled  = false;
            btnEliminar.Enabled = false;
            return ex;
        }
    }

    // ------------------------------------------------------------- enrolamiento

    /// <summary>
    /// Usuario y titular del usuario elegido en el LookUp, leídos por nombre de columna.
    /// </summary>
    private (string Usuario, string Titular) TitularSeleccionado()
    {
        // With no selected row, it returns empty strings. BtnEnrolar_Click treats an empty login
        // as "no user selected".
        if (lkpUsuario.GetSelectedDataRow() is not DataRowView row)
            return (string.Empty, string.Empty);

        string login = Convert.ToString(row["Usuario"])?.Trim() ?? string.Empty;
        string titular = Convert.ToString(row["Nombre"])?.Trim() ?? string.Empty;
        // If Nombre is blank, the login is used as the holder's name.
        return (login,
                string.IsNullOrWhiteSpace(titular) ? login : titular);
    }

    private void BtnEnrolar_Click(object? sender, EventArgs e)
    {
        int idUsuario = UsuarioSeleccionado();
        if (idUsuario <= 0)
        {
            XtraMessageBox.Show(this, "Seleccione un usuario.", "Huella", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }
        if (!HuellaService.TablaDisponible())
        {
            XtraMessageBox.Show(this, "La tabla de huellas todavía no existe en esta base: se crea al actualizar el esquema.",
                "Huella", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        var provider = FingerprintProviderFactory.Crear();
        if (!provider.Disponible)
        {
            XtraMessageBox.Show(this, $"Lector no disponible: {provider.Nombre}.", "Huella",
                MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        var (login, titular) = TitularSeleccionado();
        if (string.IsNullOrWhiteSpace(login))
        {
            XtraMessageBox.Show(this, "Seleccione un usuario.", "Huella", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        // La huella registrada va a la cuenta del USUARIO (auditoría y permisos por persona):
        // el dedo que está enrolando es el suyo, y la contraseña también —no la de quien esté
        // sentado frente a la caja—. Sin confirmarla no se registra nada.
        var confirmacion = IxriZoLogin.Identificar(this, new IxriZoLogin.OpcionesIdentificacion(
            $"Enrolar la huella de {titular}: contraseña del titular",
            login,
            null,
            null,
            true));
        // A null result means the password prompt was cancelled, so nothing is recorded.
        if (confirmacion?.Usuario == null) return;   // canceló
        // Identificar returns whichever account the password matched. Enrollment continues only if
        // that account is the user chosen in the lookup.
        if (confirmacion.Usuario.IdUsuario != idUsuario)
        {
            XtraMessageBox.Show(this,
                $"La contraseña tecleada no es la de {titular}. No se registró la huella.",
                "Huella", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        // The result carries Ok, Error, Template and Calidad, and all of these are used below.
        HuellaCaptura r = provider.Enrolar(4);
        if (!r.Ok)
        {
            XtraMessageBox.Show(this, r.Error, "Huella", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        // The audit note names both the fingerprint holder and the logged-in operator; "(sin
        // sesión)" is used when there is no session.
        string login2 = UsuarioSesion();
        string obs = $"Huella de '{login}' (Id={idUsuario}) enrolada por '{login2}' con la contraseña del " +
                     $"titular; lector {provider.Nombre}, calidad {r.Calidad}.";
        if (HuellaService.Guardar(idUsuario, 0, r.Template, r.Calidad, provider.Formato, obs))
            XtraMessageBox.Show(this, "Huella registrada correctamente.", "Huella", MessageBoxButtons.OK, MessageBoxIcon.Information);
        else
            XtraMessageBox.Show(this, "No se pudo guardar la huella. Revise la conexión con el servidor y vuelva a intentarlo.",
                "Huella", MessageBoxButtons.OK, MessageBoxIcon.Error);
    }

    private void BtnEliminar_Click(object? sender, EventArgs e)
    {
        int idUsuario = UsuarioSeleccionado();
        // Unlike enrolling, a missing selection returns here without any message.
        if (idUsuario <= 0) return;
        if (XtraMessageBox.Show(this, $"¿Desea eliminar las huellas registradas de «{lkpUsuario.Text}»?",
                "Confirmar", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;

        string login = TitularSeleccionado().Usuario;
        string login2 = UsuarioSesion();
        // Removes every fingerprint stored for this user, not a single finger. The note records
        // who did it.
        if (HuellaService.EliminarPorUsuario(idUsuario, $"Huellas de '{login}' (Id={idUsuario}) eliminadas por '{login2}'"))
            XtraMessageBox.Show(this, "Huellas eliminadas.", "Huella", MessageBoxButtons.OK, MessageBoxIcon.Information);
        else
            XtraMessageBox.Show(this, "No se pudieron eliminar las huellas. Revise la conexión con el servidor y vuelva a intentarlo.",
                "Huella", MessageBoxButtons.OK, MessageBoxIcon.Error);
    }

    private static string UsuarioSesion() => Program.UsuarioActual?.Usuario ?? "(sin sesión)";

    private int UsuarioSeleccionado()
    {
        // EditValue may hold a boxed int or another type. Other values are parsed from their text,
        // and anything unparseable, or null, gives 0, which callers treat as no selection.
        if (lkpUsuario.EditValue is int id) return id;
        return lkpUsuario.EditValue != null && int.TryParse(lkpUsuario.EditValue.ToString(), out var n) ? n : 0;
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing && components != null)
            components.Dispose();
        base.Dispose(disposing);
    }

    /// <summary>
    /// Builds a six-row table. The status label and the bottom button bar span both columns, and
    /// row 4 takes any extra height. Close is the form's CancelButton, so Esc closes the dialog.
    /// The event handlers, including Load, are attached here.
    /// </summary>
    private void InitializeComponent()
    {
        tlpRaiz = new TableLayoutPanel();
        lblProveedor = new LabelControl();
        cmbProveedor = new ComboBoxEdit();
        lblEstado = new LabelControl();
        lblUsuario = new LabelControl();
        lkpUsuario = new LookUpEdit();
        flpHuellas = new FlowLayoutPanel();
        btnEnrolar = new SimpleButton();
        btnEliminar = new SimpleButton();
        flpBotones = new FlowLayoutPanel();
        btnCerrar = new SimpleButton();
        btnGuardar = new SimpleButton();
        tlpRaiz.SuspendLayout();
        ((System.ComponentModel.ISupportInitialize)cmbProveedor.Properties).BeginInit();
        ((System.ComponentModel.ISupportInitialize)lkpUsuario.Properties).BeginInit();
        flpHuellas.SuspendLayout();
        flpBotones.SuspendLayout();
        SuspendLayout();

        // tlpRaiz
        tlpRaiz.ColumnCount = 2;
        tlpRaiz.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        tlpRaiz.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
        tlpRaiz.Controls.Add(lblProveedor, 0, 0);
        tlpRaiz.Controls.Add(cmbProveedor, 1, 0);
        tlpRaiz.Controls.Add(lblEstado, 0, 1);
        tlpRaiz.Controls.Add(lblUsuario, 0, 2);
        tlpRaiz.Controls.Add(lkpUsuario, 1, 2);
        tlpRaiz.Controls.Add(flpHuellas, 1, 3);
        tlpRaiz.Controls.Add(flpBotones, 0, 5);
        tlpRaiz.Dock = DockStyle.Fill;
        tlpRaiz.Name = "tlpRaiz";
        tlpRaiz.Padding = new System.Windows.Forms.Padding(13, 14, 13, 10);
        tlpRaiz.RowCount = 6;
        tlpRaiz.RowStyles.Add(new RowStyle(SizeType.Absolute, 34f));
        tlpRaiz.RowStyles.Add(new RowStyle(SizeType.Absolute, 36f));
        tlpRaiz.RowStyles.Add(new RowStyle(SizeType.Absolute, 34f));
        tlpRaiz.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        tlpRaiz.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
        tlpRaiz.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        tlpRaiz.SetColumnSpan(lblEstado, 2);
        tlpRaiz.SetColumnSpan(flpBotones, 2);
        tlpRaiz.Size = new Size(520, 260);
        tlpRaiz.TabIndex = 0;

        // lblProveedor
        lblProveedor.Anchor = AnchorStyles.Left;
        lblProveedor.Name = "lblProveedor";
        lblProveedor.TabIndex = 0;
        lblProveedor.Text = "Proveedor / lector:";

        // cmbProveedor
        cmbProveedor.Anchor = AnchorStyles.Left;
        cmbProveedor.Name = "cmbProveedor";
        cmbProveedor.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[]
        {
            new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo)
        });
        cmbProveedor.Properties.TextEditStyle = DevExpress.XtraEditors.Controls.TextEditStyles.DisableTextEditor;
        cmbProveedor.Size = new Size(220, 24);
        cmbProveedor.TabIndex = 1;
        cmbProveedor.SelectedIndexChanged += CmbProveedor_SelectedIndexChanged;

        // lblEstado
        lblEstado.Appearance.Options.UseTextOptions = true;
        lblEstado.Appearance.TextOptions.WordWrap = WordWrap.Wrap;
        lblEstado.AutoSizeMode = LabelAutoSizeMode.None;
        lblEstado.Dock = DockStyle.Fill;
        lblEstado.Name = "lblEstado";
        lblEstado.Size = new Size(488, 30);
        lblEstado.TabIndex = 2;
        lblEstado.Text = "Estado del lector: —";

        // lblUsuario
        lblUsuario.Anchor = AnchorStyles.Left;
        lblUsuario.Name = "lblUsuario";
        lblUsuario.TabIndex = 3;
        lblUsuario.Text = "Usuario:";

        // lkpUsuario
        lkpUsuario.Anchor = AnchorStyles.Left | AnchorStyles.Right;
        lkpUsuario.Name = "lkpUsuario";
        lkpUsuario.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[]
        {
            new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo)
        });
        lkpUsuario.Properties.Columns.AddRange(new DevExpress.XtraEditors.Controls.LookUpColumnInfo[]
        {
            new DevExpress.XtraEditors.Controls.LookUpColumnInfo("Display", "Usuario")
        });
        lkpUsuario.Properties.DisplayMember = "Display";
        lkpUsuario.Properties.NullText = "(Seleccione un usuario)";
        lkpUsuario.Properties.ShowHeader = false;
        lkpUsuario.Properties.ValueMember = "IdUsuario";
        lkpUsuario.TabIndex = 4;

        // flpHuellas
        flpHuellas.AutoSize = true;
        flpHuellas.AutoSizeMode = AutoSizeMode.GrowAndShrink;
        flpHuellas.Controls.Add(btnEnrolar);
        flpHuellas.Controls.Add(btnEliminar);
        flpHuellas.Dock = DockStyle.Fill;
        flpHuellas.Margin = new System.Windows.Forms.Padding(0);
        flpHuellas.Name = "flpHuellas";
        flpHuellas.TabIndex = 5;

        // btnEnrolar
        btnEnrolar.Name = "btnEnrolar";
        btnEnrolar.Size = new Size(160, 30);
        btnEnrolar.TabIndex = 0;
        btnEnrolar.Text = "Enrolar huella…";
        btnEnrolar.Click += BtnEnrolar_Click;

        // btnEliminar
        btnEliminar.Margin = new System.Windows.Forms.Padding(12, 3, 3, 3);
        btnEliminar.Name = "btnEliminar";
        btnEliminar.Size = new Size(150, 30);
        btnEliminar.TabIndex = 1;
        btnEliminar.Text = "Eliminar huellas";
        btnEliminar.Click += BtnEliminar_Click;

        // flpBotones
        flpBotones.AutoSize = true;
        flpBotones.AutoSizeMode = AutoSizeMode.GrowAndShrink;
        flpBotones.Controls.Add(btnCerrar);
        flpBotones.Controls.Add(btnGuardar);
        flpBotones.Dock = DockStyle.Fill;
        flpBotones.FlowDirection = FlowDirection.RightToLeft;
        flpBotones.Margin = new System.Windows.Forms.Padding(0);
        flpBotones.Name = "flpBotones";
        flpBotones.TabIndex = 6;
        flpBotones.WrapContents = false;

        // btnCerrar
        btnCerrar.DialogResult = DialogResult.Cancel;
        btnCerrar.Name = "btnCerrar";
        btnCerrar.Size = new Size(90, 32);
        btnCerrar.TabIndex = 1;
        btnCerrar.Text = "Cerrar";
        btnCerrar.Click += BtnCerrar_Click;

        // btnGuardar
        btnGuardar.Name = "btnGuardar";
        btnGuardar.Size = new Size(160, 32);
        btnGuardar.TabIndex = 0;
        btnGuardar.Text = "Guardar proveedor";
        btnGuardar.Click += BtnGuardar_Click;

        // FrmHuellaConfig
        CancelButton = btnCerrar;
        ClientSize = new Size(520, 260);
        Controls.Add(tlpRaiz);
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        Name = "FrmHuellaConfig";
        StartPosition = FormStartPosition.CenterParent;
        Text = "Huella digital — Configuración y enrolamiento";
        Load += FrmHuellaConfig_Load;

        tlpRaiz.ResumeLayout(false);
        tlpRaiz.PerformLayout();
        ((System.ComponentModel.ISupportInitialize)cmbProveedor.Properties).EndInit();
        ((System.ComponentModel.ISupportInitialize)lkpUsuario.Properties).EndInit();
        flpHuellas.ResumeLayout(false);
        flpHuellas.PerformLayout();
        flpBotones.ResumeLayout(false);
        flpBotones.PerformLayout();
        ResumeLayout(false);
    }
}
