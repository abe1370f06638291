/*
 * Manages phone links for the ToGo app from the desktop. It issues one-time eight-character link
 * codes scoped to all stores or to chosen stores. It lists pending codes and linked devices, and
 * it lets an operator void a code, revoke a device or close a device's sessions. It also edits the
 * live cash-cut settings kept in global configuration. On load, CargarTiendas fills the store-name
 * cache that AlcanceLegible uses to turn stored id lists into names, so it must run before either
 * grid is refreshed. Read failures go through AvisarFallaLectura, which batches them while
 * _fallasCarga is open during load and shows each one separately afterwards.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Drawing;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Forms;
using DevExpress.Utils;
using DevExpress.XtraEditors;
using DevExpress.XtraEditors.Controls;
using DevExpress.XtraGrid.Views.Base;
using DevExpress.XtraGrid.Views.Grid;
using IxriZo.Diagnostico;
using IxriZo.Franquicias;
using IxriZo.Helpers;
using IxriZo.Ventas;

namespace IxriZo.Configuracion;

public sealed class FrmIxriZoToGo : XtraForm
{
    /// <summary>
    /// Code characters: 31 symbols with no I, L, O, 0 or 1. Eight uniform draws give 31^8 possible
    /// codes, about 8.5 × 10^11.
    /// </summary>
    private const string Alfabeto = "ABCDEFGHJKMNPQRSTUVWXYZ23456789";

    /// <summary>
    /// Passed with the method name to SqlConnectionFactory.OpenNew on every connection this form
    /// opens.
    /// </summary>
    private const string ArchivoFuente = "C:\\ixrizo-inst\\IxriZo\\Configuracion\\FrmIxriZoToGo.cs";

    /// <summary>
    /// UTC instant when the code shown in txtCodigo stops being valid, computed from the local
    /// clock when the code is generated. It is null until the first code, and while it is null
    /// ActualizarCuentaRegresiva does nothing.
    /// </summary>
    private DateTime? _expiraUtc;

    /// <summary>(qué, origen, exception) de cada lectura que falló durante
    /// FrmIxriZoToGo_Load. Null cuando NO estamos dentro de la carga inicial: en ese caso cada
    /// AvisarFallaLectura muestra su propio MessageBox. Durante la carga los junta en una lista y
    /// la avisa UN SOLO diálogo, para que abrir la ventana no arranque mostrando varios mensajes
    /// encadenados.</summary>
    private List<(string Que, string Origen, Exception Ex)>? _fallasCarga;

    /// <summary>
    /// Controls are built first because ConfigurarUi styles buttons and labels that only exist
    /// after InitializeComponent.
    /// </summary>
    public FrmIxriZoToGo()
    {
        InitializeComponent();
        ConfigurarUi();
    }

    private void ConfigurarUi()
    {
        TemaTouch.AccionPrincipal(btnGenerar);
        TemaTouch.AccionPeligrosa(btnRevocar);
        TemaTouch.AccionPeligrosa(btnAnularCodigo);

        lblVigencia.Appearance.ForeColor = TemaTouch.TextoTenue;
        lblVigencia.Appearance.Options.UseForeColor = true;
        txtToGoUrl.Properties.NullValuePrompt = "https://togo.example";
    }

    private void FrmIxriZoToGo_Load(object? sender, EventArgs e)
    {
        // A local reference is kept so the list can still be read after the finally block sets the
        // field back to null. That reset makes any later read failure, from Actualizar or Guardar,
        // show its own dialog.
        var fallas = new List<(string Que, string Origen, Exception Ex)>();
        _fallasCarga = fallas;
        try
        {
            // Order matters: CargarTiendas fills _nombresTiendas, and Refrescar needs it to show
            // store names instead of raw ids in both grids.
            CargarTiendas();
            Refrescar();
            CargarCorteEnVivo();
        }
        finally
        {
            _fallasCarga = null;
        }

        if (fallas.Count == 0) return;

        // Una sola ventana en vez de una por lectura: sin avisar, una grilla vacía parecería
        // «sin teléfonos» y no «la consulta falló».
        for (var i = 1; i < fallas.Count; i++)
            ErroresUi.Registrar(fallas[i].Origen, fallas[i].Ex);
        // The first failure is shown with its exception and the others are only logged. The
        // message still lists every failed read, e.g. «No se pudo leer: las tiendas; los códigos
        // pendientes.»
        ErroresUi.Mostrar(this, fallas[0].Origen,
            "No se pudo leer: " + string.Join("; ", fallas.Select(f => f.Que)) + ".",
            fallas[0].Ex);
    }

    /// <summary>
    /// Stops the countdown so the timer does not keep ticking into controls of a closed form.
    /// </summary>
    private void FrmIxriZoToGo_FormClosed(object? sender, FormClosedEventArgs e) => tmrVigencia.Stop();

    private void tmrVigencia_Tick(object? sender, EventArgs e) => ActualizarCuentaRegresiva();

    // ──────────────────────────────────────────────────────────
    // Corte en vivo: código de cliente, URL y secreto del canal interno, guardados en la
    // configuración global (el secreto, cifrado).
    // ──────────────────────────────────────────────────────────

    private void radioAlcance_SelectedIndexChanged(object? sender, EventArgs e)
    {
        // Radio value 1 is «Solo estas tiendas». Any other value disables the list, which matches
        // its initial Enabled = false with the default value 0.
        listaTiendas.Enabled = Convert.ToInt32(radioAlcance.EditValue) == 1;
    }

    private void btnGenerar_Click(object? sender, EventArgs e) => GenerarCodigo();

    /// <summary>Carga la configuración del corte en vivo al abrir la ventana. Si la lectura falla,
    /// «Guardar» queda deshabilitado para no pisar valores que no se pudieron leer.</summary>
    private void CargarCorteEnVivo()
    {
        try
        {
            var config = new ConfigService();
            // A missing key reads as null and shows as an empty box.
            txtToGoCliente.Text = config.GetGlobal("TOGO_CLIENTE") ?? "";
            txtToGoUrl.Text = config.GetGlobal("TOGO_API_URL") ?? "";
            // NullValuePrompt dice si ya hay un secreto guardado, SIN revelarlo.
            var hay = !string.IsNullOrWhiteSpace(config.GetGlobal("TOGO_INTERNO_SECRET"));
            txtToGoSecreto.Properties.NullValuePrompt = hay
                ? "(guardado — escribir para reemplazar)" : "secreto compartido";
            btnGuardarVivo.Enabled = true;
        }
        catch (Exception ex)
        {
            btnGuardarVivo.Enabled = false;
            AvisarFallaLectura("FrmIxriZoToGo.CorteEnVivo",
                "la configuración del corte en vivo (su «Guardar» queda deshabilitado: cierre la ventana y vuelva a abrirla)", ex);
        }
    }

    private void GuardarCorteEnVivo()
    {
        try
        {
            var config = new ConfigService();
            // Client code and URL are trimmed and always written, so clearing a box stores an
            // empty value. Only the secret follows the keep-if-empty rule.
            config.SetGlobal("TOGO_CLIENTE", txtToGoCliente.Text.Trim());
            config.SetGlobal("TOGO_API_URL", txtToGoUrl.Text.Trim());
            // Un secreto vacío conserva el que ya estaba guardado.
            var secreto = txtToGoSecreto.Text.Trim();
            if (secreto.Length > 0)
                config.SetGlobal("TOGO_INTERNO_SECRET", SecretProtector.Protect(secreto));
            // Clearing the box keeps the plain secret out of the form once it has been saved.
            txtToGoSecreto.Text = "";
        }
        catch (Exception ex)
        {
            ErroresUi.Mostrar(this, "FrmIxriZoToGo.GuardarCorteEnVivo", "No se pudo guardar la configuración del corte en vivo.", ex);
            return;
        }

        // Runs only after a successful save and outside the try, so a failed reload is reported by
        // AvisarFallaLectura with its own dialog. On success it switches the secret prompt to the
        // «guardado» text.
        CargarCorteEnVivo();
        XtraMessageBox.Show(this,
            "Configuración guardada. Las cajas empiezan a avisar a la app en el siguiente cobro.",
            "Corte en vivo", MessageBoxButtons.OK, MessageBoxIcon.Information);
    }

    /// <summary>Carga todas las tiendas ACTIVAS (las inactivas no deben poder vincularse).</summary>
    private void CargarTiendas()
    {
        try
        {
            var dt = new DataTable();
            using (var cn = SqlConnectionFactory.OpenNew(nameof(CargarTiendas), ArchivoFuente))
            using (var cmd = new Microsoft.Data.SqlClient.SqlCommand("SELECT IdTienda, Nombre FROM dbo.Tiendas WHERE ISNULL(Activo,1)=1 ORDER BY Nombre", cn))
            {
                new Microsoft.Data.SqlClient.SqlDataAdapter(cmd).Fill(dt);
            }

            // Franquicias: un cajero no ve las tiendas de OTRA franquicia (ni su nombre).
            FranquiciaReportGuard.FiltrarCatalogoTiendas(dt, "IdTienda");

            // Id-to-name cache read by AlcanceLegible, replaced wholesale on each load. A
            // duplicate IdTienda would make ToDictionary throw, and the catch reports that as a
            // failed store read.
            _nombresTiendas = dt.Rows.Cast<DataRow>()
                .ToDictionary(r => Convert.ToInt32(r["IdTienda"]), r => r["Nombre"]?.ToString() ?? "");

            listaTiendas.Items.Clear();
            // Each item's value is the store id, which GenerarCodigo reads back from the checked
            // items.
            foreach (DataRow r in dt.Rows)
                listaTiendas.Items.Add(new CheckedListBoxItem(
                    Convert.ToInt32(r["IdTienda"]), r["Nombre"]?.ToString() ?? ""));
        }
        catch (Exception ex)
        {
            AvisarFallaLectura("FrmIxriZoToGo.Tiendas", "las tiendas", ex);
        }
    }

    /// <summary>Genera el código de 8 caracteres, guarda su hash con el alcance elegido y lo muestra.
    /// El alcance queda grabado EN EL CÓDIGO: cuando lo canjee el teléfono heredará justo esas
    /// tiendas.</summary>
    private void GenerarCodigo()
    {
        try
        {
        // Radio value 0 means all stores, and in that case elegidas stays null.
        bool todas = Convert.ToInt32(radioAlcance.EditValue) == 0;
        List<int>? elegidas = null;
        if (!todas)
        {
            elegidas = new List<int>();
            for (int i = 0; i < listaTiendas.ItemCount; i++)
            {
                if (listaTiendas.GetItemCheckState(i) != CheckState.Checked) continue;
                if (listaTiendas.GetItem(i) is CheckedListBoxItem it)
                    elegidas.Add(Convert.ToInt32(it.Value));
            }
        }

        if (!todas && (elegidas == null || elegidas.Count == 0))
        {
            XtraMessageBox.Show(this, "Marque al menos una tienda (o elija «Todas las tiendas»).",
                "IxriZo ToGo", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        // Un usuario restringido NO puede generar un código de «todas» ni de tiendas que no ve:
        // el alcance se acota a las tiendas que su usuario tiene permitidas.
        var capa = FranquiciaReportGuard.AlcanceTiendas().Restringido;
        var idsCapados = FranquiciaReportGuard.IdsEfectivosTiendas(elegidas);
        // Only a restricted user is stopped by an empty list. For an unrestricted user an empty
        // list means the code covers all stores.
        if (capa && idsCapados.Count == 0)
        {
            XtraMessageBox.Show(this, "Su usuario no tiene tiendas permitidas: no puede generar códigos.",
                "IxriZo ToGo", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        // Scope as a comma list: ids 4 and 9 give "4,9". An empty list becomes null, is stored as
        // DBNull, and AlcanceLegible shows it as «Todas».
        string? csv = idsCapados.Count == 0 ? null : string.Join(",", idsCapados);

        // Each of the eight characters comes from RandomNumberGenerator.GetInt32, a cryptographic
        // source, uniform over the 31-symbol alphabet.
        string codigo = string.Concat(Enumerable.Range(0, 8)
            .Select(_ => Alfabeto[RandomNumberGenerator.GetInt32(Alfabeto.Length)]));
        // Only the uppercase hex SHA-256 of the UTF-8 code (64 characters) is stored. The plain
        // code exists only in txtCodigo and on the clipboard.
        string hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(codigo)));

        // The database sets FechaExpira fifteen minutes after its own UTC time, and
        // RefrescarPendientes compares against that same server clock.
        using (var cn = SqlConnectionFactory.OpenNew(nameof(GenerarCodigo), ArchivoFuente))
        using (var cmd = new Microsoft.Data.SqlClient.SqlCommand(@"
INSERT INTO dbo.ToGoVinculaciones (CodigoHash, AlcanceTiendas, FechaExpira, CreadoPor)
VALUES (@h, @a, DATEADD(MINUTE, 15, SYSUTCDATETIME()), @u);", cn))
        {
            cmd.Parameters.AddWithValue("@h", hash);
            cmd.Parameters.AddWithValue("@a", (object?)csv ?? DBNull.Value);
            // With no current user, CreadoPor is stored as NULL.
            cmd.Parameters.AddWithValue("@u", (object?)Program.UsuarioActual?.Usuario ?? DBNull.Value);
            cmd.ExecuteNonQuery();
        }

        txtCodigo.Text = codigo;
        btnCopiar.Enabled = true;
        // The on-screen countdown covers the same fifteen minutes using the local clock. A new
        // code replaces this value, so the countdown always follows the latest code.
        _expiraUtc = DateTime.UtcNow.AddMinutes(15);
        tmrVigencia.Start();
        ActualizarCuentaRegresiva();
        // Shows the new row in the pending grid right away.
        RefrescarPendientes();
        }
        catch (Exception ex)
        {
            ErroresUi.Mostrar(this, "FrmIxriZoToGo.GenerarCodigo", "No se pudo generar el código de vinculación.", ex);
        }
    }

    private void ActualizarCuentaRegresiva()
    {
        if (_expiraUtc is null) return;
        var restante = _expiraUtc.Value - DateTime.UtcNow;
        // Once the time is up the code is cleared and copying is disabled. The timer stays stopped
        // until the next code is generated.
        if (restante <= TimeSpan.Zero)
        {
            tmrVigencia.Stop();
            txtCodigo.Text = string.Empty;
            btnCopiar.Enabled = false;
            lblVigencia.Text = "El código venció. Genere uno nuevo.";
            return;
        }

        string alcance = "según el alcance elegido";
        // Minutes come from the truncated TotalMinutes, so the display never rolls over. With 14
        // min 5.3 s left, TotalMinutes is 14.09 and Seconds is 5, shown as «14:05».
        lblVigencia.Text = $"UN SOLO USO — vence en {(int)restante.TotalMinutes:00}:{restante.Seconds:00}. " +
                           $"Teclee el código en la app IxriZo ToGo ({alcance}).";
    }

    /// <summary>Copia el código al portapapeles (para pasarlo por chat/llamada al teléfono).</summary>
    private void btnCopiar_Click(object? sender, EventArgs e)
    {
        // Clipboard.SetText rejects empty text, and the box is empty after a code expires.
        if (string.IsNullOrEmpty(txtCodigo.Text)) return;

        Clipboard.SetText(txtCodigo.Text);
    }

    private void btnGuardarVivo_Click(object? sender, EventArgs e) => GuardarCorteEnVivo();

    private void btnAnularCodigo_Click(object? sender, EventArgs e)
    {
        AnularCodigo();
    }

    private void btnRevocar_Click(object? sender, EventArgs e)
    {
        RevocarDispositivo();
    }

    private void btnCerrarSesiones_Click(object? sender, EventArgs e)
    {
        CerrarSesiones();
    }

    private void btnActualizar_Click(object? sender, EventArgs e) => Refrescar();

    /// <summary>Dispositivos revocados en gris tenue (se conservan como historial).</summary>
    private void vistaDisp_RowCellStyle(object? sender, RowCellStyleEventArgs e)
    {
        // Only a cell holding boolean true greys the row. NULL or any non-bool value keeps the
        // default color.
        bool revocado = vistaDisp.GetRowCellValue(e.RowHandle, "Revocado") is bool b && b;
        if (revocado)
        {
            e.Appearance.ForeColor = TemaTouch.TextoTenue;
            e.Appearance.Options.UseForeColor = true;
        }
    }

    // ──────────────────────────────────────────────────────────
    /// <summary>Registra o muestra una lectura que falló. Durante la carga inicial (la lista de
    /// fallas está abierta) solo se junta, y FrmIxriZoToGo_Load avisa UN diálogo. Fuera de ella
    /// (los botones Actualizar/Generar/Guardar) muestra su propio diálogo.</summary>
    private void AvisarFallaLectura(string origen, string que, Exception ex)
    {
        // Non-null only between the assignment and the finally block in FrmIxriZoToGo_Load.
        if (_fallasCarga is not null)
        {
            // Tuple order is (que, origen, ex), the reverse of the parameter order.
            _fallasCarga.Add((que, origen, ex));
            return;
        }
        ErroresUi.Mostrar(this, origen, "No se pudo leer " + que + ".", ex);
    }

    /// <summary>
    /// Each refresh catches its own failure, so a failed device read does not stop the pending-code
    /// read.
    /// </summary>
    private void Refrescar()
    {
        RefrescarDispositivos();
        RefrescarPendientes();
    }

    /// <summary>
    /// Un dispositivo revocado SIGUE en la lista (historial de quién tuvo acceso). El alcance se
    /// muestra con NOMBRES de tienda legibles (caché de Tiendas cargada por CargarTiendas) en vez del
    /// CSV crudo de ids; los que no estén en la caché se muestran por su id.
    /// </summary>
    private void RefrescarDispositivos()
    {
        try
        {
            var dt = new DataTable();
            // For each device token, OUTER APPLY picks its newest child token of type 'sesion' to
            // supply last login, user and app. ISNULL prefers that session's App over the device's
            // own. Rows with NULL TipoToken count as devices, and revoked tokens are not filtered
            // out.
            using (var cn = SqlConnectionFactory.OpenNew(nameof(RefrescarDispositivos), ArchivoFuente))
            using (var cmd = new Microsoft.Data.SqlClient.SqlCommand(@"
SELECT t.IdToken, t.Dispositivo,
       ISNULL(s.App, t.App) AS App,
       t.FechaCreacion, t.UltimoUso,
       t.AlcanceTiendas, t.Revocado,
       s.FechaCreacion AS UltimoLogin, u.Nombre AS UsuarioApp
FROM dbo.ToGoTokens t
OUTER APPLY (SELECT TOP 1 se.FechaCreacion, se.IdUsuario, se.App
             FROM dbo.ToGoTokens se
             WHERE se.IdTokenPadre = t.IdToken AND se.TipoToken = 'sesion'
             ORDER BY se.FechaCreacion DESC) s
LEFT JOIN dbo.Usuarios u ON u.IdUsuario = s.IdUsuario
WHERE ISNULL(t.TipoToken, 'dispositivo') = 'dispositivo'
ORDER BY t.IdToken DESC;", cn))
            {
                new Microsoft.Data.SqlClient.SqlDataAdapter(cmd).Fill(dt);
            }

            // Columna de alcance LEGIBLE (nombres, no ids). Se agrega al DataTable y el CSV crudo se
            // oculta: la grilla muestra justo las tiendas a las que el token tiene permiso.
            dt.Columns.Add("Alcance", typeof(string));
            foreach (DataRow r in dt.Rows)
                r["Alcance"] = AlcanceLegible(r["AlcanceTiendas"] as string, r["AlcanceTiendas"] == DBNull.Value);
            gridDisp.DataSource = dt;
            if (vistaDisp.Columns["AlcanceTiendas"] is { } colAlcance) colAlcance.Visible = false;

            Caption(vistaDisp, "IdToken", "Id");
            Caption(vistaDisp, "Dispositivo", "Dispositivo");
            Caption(vistaDisp, "App", "App");
            Caption(vistaDisp, "FechaCreacion", "Vinculado (UTC)");
            Caption(vistaDisp, "UltimoUso", "Último uso (UTC)");
            Caption(vistaDisp, "Revocado", "Revocado");
            Caption(vistaDisp, "UltimoLogin", "Último login (UTC)");
            Caption(vistaDisp, "UsuarioApp", "Usuario");
            Caption(vistaDisp, "Alcance", "Tiendas");
        }
        catch (Exception ex)
        {
            // Clearing the grid keeps stale rows from looking current after a failed read.
            gridDisp.DataSource = null;
            AvisarFallaLectura("FrmIxriZoToGo.Dispositivos", "los dispositivos vinculados", ex);
        }
    }

    /// <summary>Códigos generados que SÍ operan HOY: no usados y sin vencer (15 min).</summary>
    private void RefrescarPendientes()
    {
        try
        {
            // Keeps only rows with Usado = 0 whose FechaExpira is still ahead of the server's UTC
            // time, newest first.
            var dt = new DataTable();
            using (var cn = SqlConnectionFactory.OpenNew(nameof(RefrescarPendientes), ArchivoFuente))
            using (var cmd = new Microsoft.Data.SqlClient.SqlCommand(@"
SELECT IdVinculacion, FechaCreacion, FechaExpira, CreadoPor, AlcanceTiendas
FROM dbo.ToGoVinculaciones
WHERE Usado = 0 AND FechaExpira > SYSUTCDATETIME()
ORDER BY IdVinculacion DESC;", cn))
            {
                new Microsoft.Data.SqlClient.SqlDataAdapter(cmd).Fill(dt);
            }
            // Same readable-scope column as in RefrescarDispositivos, built from the same store
            // cache.
            dt.Columns.Add("Alcance", typeof(string));
            foreach (DataRow r in dt.Rows)
                r["Alcance"] = AlcanceLegible(r["AlcanceTiendas"] as string, r["AlcanceTiendas"] == DBNull.Value);
            gridPend.DataSource = dt;
            if (vistaPend.Columns["AlcanceTiendas"] is { } colAlcance) colAlcance.Visible = false;

            Caption(vistaPend, "IdVinculacion", "Id");
            Caption(vistaPend, "FechaCreacion", "Creado (UTC)");
            Caption(vistaPend, "FechaExpira", "Vence (UTC)");
            Caption(vistaPend, "CreadoPor", "Creado por");
            Caption(vistaPend, "Alcance", "Tiendas");
        }
        catch (Exception ex)
        {
            gridPend.DataSource = null;
            AvisarFallaLectura("FrmIxriZoToGo.Pendientes", "los códigos pendientes", ex);
        }
    }

    /// <summary>
    /// A missing column is ignored, e.g. when the grid has no data source after a failed read.
    /// </summary>
    private static void Caption(GridView view, string campo, string texto)
    {
        if (view.Columns[campo] is { } c) c.Caption = texto;
    }

    /// <summary>
    /// Filled only by CargarTiendas. If that read failed, the cache stays empty and AlcanceLegible
    /// shows raw ids.
    /// </summary>
    private Dictionary<int, string> _nombresTiendas = new();

    /// <summary>«Todas» si NULL; los ids se traducen a nombre con la caché de Tiendas.</summary>
    private string AlcanceLegible(string? csv, bool esNull)
    {
        // Trace: "3, 7,x" with cache {3: "Centro"} gives "Centro, 7, x". Entries are trimmed and
        // empty entries dropped, and an unknown or non-numeric entry is shown as typed.
        if (esNull) return "Todas";
        if (string.IsNullOrWhiteSpace(csv)) return "(ninguna)";
        var partes = csv.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(s => int.TryParse(s, out var id) && _nombresTiendas.TryGetValue(id, out var nom) ? nom : s);
        return string.Join(", ", partes);
    }

    /// <summary>
    /// Focused row's IdToken: an int is used as is, and any other non-null value is parsed from its
    /// text. No focused row or an unparsable value gives null.
    /// </summary>
    private int? IdTokenSeleccionado()
        => (vistaDisp.GetFocusedRowCellValue("IdToken") is int id)
            ? id
            : (vistaDisp.GetFocusedRowCellValue("IdToken") is { } v && int.TryParse(v.ToString(), out var parsed)
                ? parsed : null);

    private void RevocarDispositivo()
    {
        var id = IdTokenSeleccionado();
        if (id is null)
        {
            XtraMessageBox.Show(this, "Seleccione un dispositivo.", "IxriZo ToGo");
            return;
        }

        // Falls back to «Id n» when the Dispositivo cell is NULL, so the confirmation always names
        // something.
        var nombre = vistaDisp.GetFocusedRowCellValue("Dispositivo")?.ToString() ?? $"Id {id}";
        if (XtraMessageBox.Show(this,
                $"¿Revocar el dispositivo \"{nombre}\"?\n\n" +
                "La app dejará de funcionar en ese teléfono y pedirá un código de vinculación nuevo.",
                "IxriZo ToGo", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes)
            return;

        // The grid is refreshed only on success. Revoked devices stay listed and are greyed by
        // vistaDisp_RowCellStyle.
        try { ToGoAdministracion.RevocarDispositivo(id.Value, nombre); }
        catch (Exception ex)
        {
            ErroresUi.Mostrar(this, "FrmIxriZoToGo.RevocarDispositivo",
                $"No se pudo revocar el dispositivo \"{nombre}\".", ex);
            return;
        }
        RefrescarDispositivos();
    }

    /// <summary>
    /// Cierra SOLO las sesiones de un teléfono: su dispositivo sigue vinculado, pero la app pide
    /// iniciar sesión de nuevo (con credenciales de POS). Distinto de revocar: aquí el teléfono
    /// conserva su vínculo y solo se cierra el acceso actual.
    /// </summary>
    private void CerrarSesiones()
    {
        var id = IdTokenSeleccionado();
        if (id is null)
        {
            XtraMessageBox.Show(this, "Seleccione un dispositivo.", "IxriZo ToGo");
            return;
        }

        var nombre = vistaDisp.GetFocusedRowCellValue("Dispositivo")?.ToString() ?? $"Id {id}";
        if (XtraMessageBox.Show(this,
                $"¿Cerrar las sesiones de \"{nombre}\"?\n\n" +
                "El teléfono sigue vinculado, pero la app pedirá iniciar sesión de nuevo " +
                "(con credenciales del POS), sin código.",
                "IxriZo ToGo", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
            return;

        // n is the count returned by ToGoAdministracion.CerrarSesiones. Zero gets its own message
        // instead of «0 sesión(es) cerradas».
        int n;
        try { n = ToGoAdministracion.CerrarSesiones(id.Value, nombre); }
        catch (Exception ex)
        {
            ErroresUi.Mostrar(this, "FrmIxriZoToGo.CerrarSesiones",
                $"No se pudieron cerrar las sesiones de \"{nombre}\".", ex);
            return;
        }

        XtraMessageBox.Show(this,
            n > 0 ? $"{n} sesión(es) cerradas." : "Ese dispositivo no tiene sesiones activas.",
            "IxriZo ToGo");
        RefrescarDispositivos();
    }

    /// <summary>
    /// Marca un código generado que NO se usará: caduca al instante y la grilla lo descarta. En vez
    /// de borrarlo (perdería rastro), se anula.
    /// </summary>
    private void AnularCodigo()
    {
        // No focused row gives null and a NULL cell gives DBNull. Either one stops before the
        // confirmation.
        var cell = vistaPend.GetFocusedRowCellValue("IdVinculacion");
        if (cell is null || cell == DBNull.Value)
        {
            XtraMessageBox.Show(this, "Seleccione un código pendiente.", "IxriZo ToGo");
            return;
        }
        var id = Convert.ToInt32(cell);
        if (XtraMessageBox.Show(this,
                "¿Anular este código de vinculación? Ya no podrá usarse.",
                "IxriZo ToGo", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
            return;

        ToGoAdministracion.ResultadoAnulacion resultado;
        try
        {
            resultado = ToGoAdministracion.AnularCodigo(id);
        }
        catch (Exception ex)
        {
            ErroresUi.Mostrar(this, "FrmIxriZoToGo.AnularCodigo",
                "No se pudo anular el código de vinculación. Sigue como estaba.", ex);
            return;
        }

        // Success passes silently. Only an already-redeemed code or one that no longer exists gets
        // a message.
        if (resultado == ToGoAdministracion.ResultadoAnulacion.YaCanjeado)
        {
            XtraMessageBox.Show(this,
                "Ese código YA SE CANJEÓ: un teléfono quedó vinculado con él y no se anuló nada.\n\n" +
                "Revise la lista de dispositivos y revoque el que no reconozca.",
                "IxriZo ToGo", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
        else if (resultado == ToGoAdministracion.ResultadoAnulacion.NoExiste)
        {
            XtraMessageBox.Show(this,
                "Ese código ya no existe: otra persona lo anuló. No se hizo nada.",
                "IxriZo ToGo", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        // Both grids are re-read whatever the result, since a redeemed code means a new device row
        // may have appeared.
        RefrescarPendientes();
        RefrescarDispositivos();
    }

    /// <summary>
    /// Disposing the components container also disposes tmrVigencia, which was created inside it.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        if (disposing && components != null)
            components.Dispose();
        base.Dispose(disposing);
    }

    /// <summary>
    /// Control fields assigned in InitializeComponent. The null! only silences nullability warnings
    /// until then.
    /// </summary>
    private IContainer components = null!;
    private System.Windows.Forms.Timer tmrVigencia = null!;
    private TableLayoutPanel tlpRaiz = null!;
    private LabelControl lblGenerarTitulo = null!;
    private FlowLayoutPanel flpGenerar = null!;
    private FlowLayoutPanel flpAlcance = null!;
    private RadioGroup radioAlcance = null!;
    private SimpleButton btnGenerar = null!;
    private CheckedListBoxControl listaTiendas = null!;
    private FlowLayoutPanel flpCodigo = null!;
    private FlowLayoutPanel flpCodigoFila = null!;
    private TextEdit txtCodigo = null!;
    private SimpleButton btnCopiar = null!;
    private LabelControl lblVigencia = null!;
    private LabelControl lblVivoTitulo = null!;
    private FlowLayoutPanel flpVivo = null!;
    private FlowLayoutPanel flpCliente = null!;
    private LabelControl lblCliente = null!;
    private TextEdit txtToGoCliente = null!;
    private FlowLayoutPanel flpSecreto = null!;
    private LabelControl lblSecreto = null!;
    private TextEdit txtToGoSecreto = null!;
    private FlowLayoutPanel flpApi = null!;
    private LabelControl lblApi = null!;
    private TextEdit txtToGoUrl = null!;
    private SimpleButton btnGuardarVivo = null!;
    private FlowLayoutPanel flpPendTitulo = null!;
    private LabelControl lblPendientes = null!;
    private SimpleButton btnAnularCodigo = null!;
    private DevExpress.XtraGrid.GridControl gridPend = null!;
    private GridView vistaPend = null!;
    private FlowLayoutPanel flpDispTitulo = null!;
    private LabelControl lblDispositivos = null!;
    private SimpleButton btnRevocar = null!;
    private SimpleButton btnCerrarSesiones = null!;
    private SimpleButton btnActualizar = null!;
    private DevExpress.XtraGrid.GridControl gridDisp = null!;
    private GridView vistaDisp = null!;

    /// <summary>
    /// Builds an eight-row layout: the title and button rows auto-size, and the remaining height
    /// goes 35% to the pending grid and 65% to the device grid. It also sets the starting state the
    /// handlers rely on: radio value 0 with the store list disabled, Copiar disabled, a read-only
    /// code box, a 1000 ms timer, and the Load and FormClosed handlers.
    /// </summary>
    private void InitializeComponent()
    {
        components = new Container();
        tmrVigencia = new System.Windows.Forms.Timer(components);
        tlpRaiz = new TableLayoutPanel();
        lblGenerarTitulo = new LabelControl();
        flpGenerar = new FlowLayoutPanel();
        flpAlcance = new FlowLayoutPanel();
        radioAlcance = new RadioGroup();
        btnGenerar = new SimpleButton();
        listaTiendas = new CheckedListBoxControl();
        flpCodigo = new FlowLayoutPanel();
        flpCodigoFila = new FlowLayoutPanel();
        txtCodigo = new TextEdit();
        btnCopiar = new SimpleButton();
        lblVigencia = new LabelControl();
        lblVivoTitulo = new LabelControl();
        flpVivo = new FlowLayoutPanel();
        flpCliente = new FlowLayoutPanel();
        lblCliente = new LabelControl();
        txtToGoCliente = new TextEdit();
        flpSecreto = new FlowLayoutPanel();
        lblSecreto = new LabelControl();
        txtToGoSecreto = new TextEdit();
        flpApi = new FlowLayoutPanel();
        lblApi = new LabelControl();
        txtToGoUrl = new TextEdit();
        btnGuardarVivo = new SimpleButton();
        flpPendTitulo = new FlowLayoutPanel();
        lblPendientes = new LabelControl();
        btnAnularCodigo = new SimpleButton();
        gridPend = new DevExpress.XtraGrid.GridControl();
        vistaPend = new GridView();
        flpDispTitulo = new FlowLayoutPanel();
        lblDispositivos = new LabelControl();
        btnRevocar = new SimpleButton();
        btnCerrarSesiones = new SimpleButton();
        btnActualizar = new SimpleButton();
        gridDisp = new DevExpress.XtraGrid.GridControl();
        vistaDisp = new GridView();
        tlpRaiz.SuspendLayout();
        flpGenerar.SuspendLayout();
        flpAlcance.SuspendLayout();
        ((ISupportInitialize)radioAlcance.Properties).BeginInit();
        ((ISupportInitialize)listaTiendas).BeginInit();
        flpCodigo.SuspendLayout();
        flpCodigoFila.SuspendLayout();
        ((ISupportInitialize)txtCodigo.Properties).BeginInit();
        flpVivo.SuspendLayout();
        flpCliente.SuspendLayout();
        ((ISupportInitialize)txtToGoCliente.Properties).BeginInit();
        flpSecreto.SuspendLayout();
        ((ISupportInitialize)txtToGoSecreto.Properties).BeginInit();
        flpApi.SuspendLayout();
        ((ISupportInitialize)txtToGoUrl.Properties).BeginInit();
        flpPendTitulo.SuspendLayout();
        ((ISupportInitialize)gridPend).BeginInit();
        ((ISupportInitialize)vistaPend).BeginInit();
        flpDispTitulo.SuspendLayout();
        ((ISupportInitialize)gridDisp).BeginInit();
        ((ISupportInitialize)vistaDisp).BeginInit();
        SuspendLayout();
        //
        // tmrVigencia
        //
        tmrVigencia.Interval = 1000;
        tmrVigencia.Tick += tmrVigencia_Tick;
        //
        // tlpRaiz
        //
        tlpRaiz.ColumnCount = 1;
        tlpRaiz.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
        tlpRaiz.Controls.Add(lblGenerarTitulo, 0, 0);
        tlpRaiz.Controls.Add(flpGenerar, 0, 1);
        tlpRaiz.Controls.Add(lblVivoTitulo, 0, 2);
        tlpRaiz.Controls.Add(flpVivo, 0, 3);
        tlpRaiz.Controls.Add(flpPendTitulo, 0, 4);
        tlpRaiz.Controls.Add(gridPend, 0, 5);
        tlpRaiz.Controls.Add(flpDispTitulo, 0, 6);
        tlpRaiz.Controls.Add(gridDisp, 0, 7);
        tlpRaiz.Dock = DockStyle.Fill;
        tlpRaiz.Name = "tlpRaiz";
        tlpRaiz.Padding = new Padding(8);
        tlpRaiz.RowCount = 8;
        tlpRaiz.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        tlpRaiz.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        tlpRaiz.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        tlpRaiz.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        tlpRaiz.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        tlpRaiz.RowStyles.Add(new RowStyle(SizeType.Percent, 35F));
        tlpRaiz.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        tlpRaiz.RowStyles.Add(new RowStyle(SizeType.Percent, 65F));
        tlpRaiz.Size = new Size(1044, 700);
        tlpRaiz.TabIndex = 0;
        //
        // lblGenerarTitulo
        //
        lblGenerarTitulo.Anchor = AnchorStyles.Left | AnchorStyles.Right;
        lblGenerarTitulo.Appearance.FontStyleDelta = FontStyle.Bold;
        lblGenerarTitulo.Appearance.Options.UseFont = true;
        lblGenerarTitulo.Appearance.Options.UseTextOptions = true;
        lblGenerarTitulo.Appearance.TextOptions.WordWrap = WordWrap.Wrap;
        lblGenerarTitulo.AutoSizeMode = LabelAutoSizeMode.Vertical;
        lblGenerarTitulo.Margin = new Padding(3, 3, 3, 6);
        lblGenerarTitulo.Name = "lblGenerarTitulo";
        lblGenerarTitulo.Size = new Size(1022, 14);
        lblGenerarTitulo.TabIndex = 0;
        lblGenerarTitulo.Text = "Generar código de vinculación (un solo uso, caduca en 15 minutos):";
        //
        // flpGenerar
        //
        flpGenerar.AutoSize = true;
        flpGenerar.AutoSizeMode = AutoSizeMode.GrowAndShrink;
        flpGenerar.Controls.Add(flpAlcance);
        flpGenerar.Controls.Add(listaTiendas);
        flpGenerar.Controls.Add(flpCodigo);
        flpGenerar.Dock = DockStyle.Fill;
        flpGenerar.Margin = new Padding(0);
        flpGenerar.Name = "flpGenerar";
        flpGenerar.Size = new Size(1028, 130);
        flpGenerar.TabIndex = 1;
        //
        // flpAlcance
        //
        flpAlcance.AutoSize = true;
        flpAlcance.AutoSizeMode = AutoSizeMode.GrowAndShrink;
        flpAlcance.Controls.Add(radioAlcance);
        flpAlcance.Controls.Add(btnGenerar);
        flpAlcance.FlowDirection = FlowDirection.TopDown;
        flpAlcance.Name = "flpAlcance";
        flpAlcance.TabIndex = 0;
        flpAlcance.WrapContents = false;
        //
        // radioAlcance
        //
        radioAlcance.Name = "radioAlcance";
        radioAlcance.Properties.Items.AddRange(new RadioGroupItem[]
        {
            new RadioGroupItem(0, "Todas las tiendas"),
            new RadioGroupItem(1, "Solo estas tiendas:")
        });
        radioAlcance.EditValue = 0;
        radioAlcance.Size = new Size(190, 60);
        radioAlcance.TabIndex = 0;
        radioAlcance.SelectedIndexChanged += radioAlcance_SelectedIndexChanged;
        //
        // btnGenerar
        //
        btnGenerar.Margin = new Padding(3, 8, 3, 3);
        btnGenerar.Name = "btnGenerar";
        btnGenerar.Size = new Size(190, 40);
        btnGenerar.TabIndex = 1;
        btnGenerar.Text = "Generar código";
        btnGenerar.Click += btnGenerar_Click;
        //
        // listaTiendas
        //
        listaTiendas.CheckOnClick = true;
        listaTiendas.Enabled = false;
        listaTiendas.Name = "listaTiendas";
        listaTiendas.Size = new Size(280, 118);
        listaTiendas.TabIndex = 1;
        //
        // flpCodigo
        //
        flpCodigo.AutoSize = true;
        flpCodigo.AutoSizeMode = AutoSizeMode.GrowAndShrink;
        flpCodigo.Controls.Add(flpCodigoFila);
        flpCodigo.Controls.Add(lblVigencia);
        flpCodigo.FlowDirection = FlowDirection.TopDown;
        flpCodigo.Margin = new Padding(12, 3, 3, 3);
        flpCodigo.Name = "flpCodigo";
        flpCodigo.TabIndex = 2;
        flpCodigo.WrapContents = false;
        //
        // flpCodigoFila
        //
        flpCodigoFila.AutoSize = true;
        flpCodigoFila.AutoSizeMode = AutoSizeMode.GrowAndShrink;
        flpCodigoFila.Controls.Add(txtCodigo);
        flpCodigoFila.Controls.Add(btnCopiar);
        flpCodigoFila.Margin = new Padding(0);
        flpCodigoFila.Name = "flpCodigoFila";
        flpCodigoFila.TabIndex = 0;
        flpCodigoFila.WrapContents = false;
        //
        // txtCodigo
        //
        txtCodigo.Name = "txtCodigo";
        txtCodigo.Properties.Appearance.FontSizeDelta = 16;
        txtCodigo.Properties.Appearance.FontStyleDelta = FontStyle.Bold;
        txtCodigo.Properties.Appearance.Options.UseFont = true;
        txtCodigo.Properties.Appearance.Options.UseTextOptions = true;
        txtCodigo.Properties.Appearance.TextOptions.HAlignment = HorzAlignment.Center;
        txtCodigo.Properties.ReadOnly = true;
        txtCodigo.Size = new Size(330, 50);
        txtCodigo.TabIndex = 0;
        //
        // btnCopiar
        //
        btnCopiar.Anchor = AnchorStyles.Left;
        btnCopiar.Enabled = false;
        btnCopiar.Name = "btnCopiar";
        btnCopiar.Size = new Size(90, 32);
        btnCopiar.TabIndex = 1;
        btnCopiar.Text = "Copiar";
        btnCopiar.Click += btnCopiar_Click;
        //
        // lblVigencia
        //
        lblVigencia.Appearance.Options.UseTextOptions = true;
        lblVigencia.Appearance.TextOptions.WordWrap = WordWrap.Wrap;
        lblVigencia.AutoSizeMode = LabelAutoSizeMode.None;
        lblVigencia.Name = "lblVigencia";
        lblVigencia.Size = new Size(430, 40);
        lblVigencia.TabIndex = 1;
        lblVigencia.Text = "Teclee el código en la app IxriZo ToGo. Es de UN SOLO USO.";
        //
        // lblVivoTitulo
        //
        lblVivoTitulo.Anchor = AnchorStyles.Left | AnchorStyles.Right;
        lblVivoTitulo.Appearance.FontStyleDelta = FontStyle.Bold;
        lblVivoTitulo.Appearance.Options.UseFont = true;
        lblVivoTitulo.Appearance.Options.UseTextOptions = true;
        lblVivoTitulo.Appearance.TextOptions.WordWrap = WordWrap.Wrap;
        lblVivoTitulo.AutoSizeMode = LabelAutoSizeMode.Vertical;
        lblVivoTitulo.Margin = new Padding(3, 12, 3, 4);
        lblVivoTitulo.Name = "lblVivoTitulo";
        lblVivoTitulo.Size = new Size(1022, 14);
        lblVivoTitulo.TabIndex = 2;
        lblVivoTitulo.Text = "Corte en vivo — código de cliente y secreto del canal interno (los entrega Zenlabex al dar de alta el servicio):";
        //
        // flpVivo
        //
        flpVivo.AutoSize = true;
        flpVivo.AutoSizeMode = AutoSizeMode.GrowAndShrink;
        flpVivo.Controls.Add(flpCliente);
        flpVivo.Controls.Add(flpSecreto);
        flpVivo.Controls.Add(flpApi);
        flpVivo.Controls.Add(btnGuardarVivo);
        flpVivo.Dock = DockStyle.Fill;
        flpVivo.Margin = new Padding(0);
        flpVivo.Name = "flpVivo";
        flpVivo.Size = new Size(1028, 36);
        flpVivo.TabIndex = 3;
        //
        // flpCliente
        //
        flpCliente.AutoSize = true;
        flpCliente.AutoSizeMode = AutoSizeMode.GrowAndShrink;
        flpCliente.Controls.Add(lblCliente);
        flpCliente.Controls.Add(txtToGoCliente);
        flpCliente.Margin = new Padding(0, 0, 8, 0);
        flpCliente.Name = "flpCliente";
        flpCliente.TabIndex = 0;
        flpCliente.WrapContents = false;
        //
        // lblCliente
        //
        lblCliente.Margin = new Padding(3, 7, 3, 3);
        lblCliente.Name = "lblCliente";
        lblCliente.TabIndex = 0;
        lblCliente.Text = "Cliente:";
        //
        // txtToGoCliente
        //
        txtToGoCliente.Name = "txtToGoCliente";
        txtToGoCliente.Size = new Size(120, 24);
        txtToGoCliente.TabIndex = 1;
        //
        // flpSecreto
        //
        flpSecreto.AutoSize = true;
        flpSecreto.AutoSizeMode = AutoSizeMode.GrowAndShrink;
        flpSecreto.Controls.Add(lblSecreto);
        flpSecreto.Controls.Add(txtToGoSecreto);
        flpSecreto.Margin = new Padding(0, 0, 8, 0);
        flpSecreto.Name = "flpSecreto";
        flpSecreto.TabIndex = 1;
        flpSecreto.WrapContents = false;
        //
        // lblSecreto
        //
        lblSecreto.Margin = new Padding(3, 7, 3, 3);
        lblSecreto.Name = "lblSecreto";
        lblSecreto.TabIndex = 0;
        lblSecreto.Text = "Secreto:";
        //
        // txtToGoSecreto
        //
        txtToGoSecreto.Name = "txtToGoSecreto";
        txtToGoSecreto.Properties.PasswordChar = '●';
        txtToGoSecreto.Size = new Size(210, 24);
        txtToGoSecreto.TabIndex = 1;
        //
        // flpApi
        //
        flpApi.AutoSize = true;
        flpApi.AutoSizeMode = AutoSizeMode.GrowAndShrink;
        flpApi.Controls.Add(lblApi);
        flpApi.Controls.Add(txtToGoUrl);
        flpApi.Margin = new Padding(0, 0, 8, 0);
        flpApi.Name = "flpApi";
        flpApi.TabIndex = 2;
        flpApi.WrapContents = false;
        //
        // lblApi
        //
        lblApi.Margin = new Padding(3, 7, 3, 3);
        lblApi.Name = "lblApi";
        lblApi.TabIndex = 0;
        lblApi.Text = "API:";
        //
        // txtToGoUrl
        //
        txtToGoUrl.Name = "txtToGoUrl";
        txtToGoUrl.Size = new Size(300, 24);
        txtToGoUrl.TabIndex = 1;
        //
        // btnGuardarVivo
        //
        btnGuardarVivo.Name = "btnGuardarVivo";
        btnGuardarVivo.Size = new Size(110, 30);
        btnGuardarVivo.TabIndex = 3;
        btnGuardarVivo.Text = "Guardar";
        btnGuardarVivo.Click += btnGuardarVivo_Click;
        //
        // flpPendTitulo
        //
        flpPendTitulo.AutoSize = true;
        flpPendTitulo.AutoSizeMode = AutoSizeMode.GrowAndShrink;
        flpPendTitulo.Controls.Add(lblPendientes);
        flpPendTitulo.Controls.Add(btnAnularCodigo);
        flpPendTitulo.Dock = DockStyle.Fill;
        flpPendTitulo.Margin = new Padding(0, 10, 0, 0);
        flpPendTitulo.Name = "flpPendTitulo";
        flpPendTitulo.Size = new Size(1028, 34);
        flpPendTitulo.TabIndex = 4;
        //
        // lblPendientes
        //
        lblPendientes.Appearance.FontStyleDelta = FontStyle.Bold;
        lblPendientes.Appearance.Options.UseFont = true;
        lblPendientes.Margin = new Padding(3, 8, 12, 3);
        lblPendientes.Name = "lblPendientes";
        lblPendientes.TabIndex = 0;
        lblPendientes.Text = "Códigos PENDIENTES (sin usar, sin vencer):";
        //
        // btnAnularCodigo
        //
        btnAnularCodigo.Name = "btnAnularCodigo";
        btnAnularCodigo.Size = new Size(140, 28);
        btnAnularCodigo.TabIndex = 1;
        btnAnularCodigo.Text = "Anular código";
        btnAnularCodigo.Click += btnAnularCodigo_Click;
        //
        // gridPend
        //
        gridPend.Dock = DockStyle.Fill;
        gridPend.MainView = vistaPend;
        gridPend.Name = "gridPend";
        gridPend.TabIndex = 5;
        gridPend.ViewCollection.AddRange(new BaseView[] { vistaPend });
        //
        // vistaPend
        //
        vistaPend.GridControl = gridPend;
        vistaPend.Name = "vistaPend";
        vistaPend.OptionsBehavior.Editable = false;
        vistaPend.OptionsView.ShowGroupPanel = false;
        //
        // flpDispTitulo
        //
        flpDispTitulo.AutoSize = true;
        flpDispTitulo.AutoSizeMode = AutoSizeMode.GrowAndShrink;
        flpDispTitulo.Controls.Add(lblDispositivos);
        flpDispTitulo.Controls.Add(btnRevocar);
        flpDispTitulo.Controls.Add(btnCerrarSesiones);
        flpDispTitulo.Controls.Add(btnActualizar);
        flpDispTitulo.Dock = DockStyle.Fill;
        flpDispTitulo.Margin = new Padding(0, 10, 0, 0);
        flpDispTitulo.Name = "flpDispTitulo";
        flpDispTitulo.Size = new Size(1028, 34);
        flpDispTitulo.TabIndex = 6;
        //
        // lblDispositivos
        //
        lblDispositivos.Appearance.FontStyleDelta = FontStyle.Bold;
        lblDispositivos.Appearance.Options.UseFont = true;
        lblDispositivos.Margin = new Padding(3, 8, 12, 3);
        lblDispositivos.Name = "lblDispositivos";
        lblDispositivos.TabIndex = 0;
        lblDispositivos.Text = "Dispositivos vinculados:";
        //
        // btnRevocar
        //
        btnRevocar.Name = "btnRevocar";
        btnRevocar.Size = new Size(170, 28);
        btnRevocar.TabIndex = 1;
        btnRevocar.Text = "Revocar dispositivo";
        btnRevocar.Click += btnRevocar_Click;
        //
        // btnCerrarSesiones
        //
        btnCerrarSesiones.Name = "btnCerrarSesiones";
        btnCerrarSesiones.Size = new Size(150, 28);
        btnCerrarSesiones.TabIndex = 2;
        btnCerrarSesiones.Text = "Cerrar sesiones";
        btnCerrarSesiones.Click += btnCerrarSesiones_Click;
        //
        // btnActualizar
        //
        btnActualizar.Name = "btnActualizar";
        btnActualizar.Size = new Size(110, 28);
        btnActualizar.TabIndex = 3;
        btnActualizar.Text = "Actualizar";
        btnActualizar.Click += btnActualizar_Click;
        //
        // gridDisp
        //
        gridDisp.Dock = DockStyle.Fill;
        gridDisp.MainView = vistaDisp;
        gridDisp.Name = "gridDisp";
        gridDisp.TabIndex = 7;
        gridDisp.ViewCollection.AddRange(new BaseView[] { vistaDisp });
        //
        // vistaDisp
        //
        vistaDisp.GridControl = gridDisp;
        vistaDisp.Name = "vistaDisp";
        vistaDisp.OptionsBehavior.Editable = false;
        vistaDisp.OptionsView.ShowGroupPanel = false;
        vistaDisp.RowCellStyle += vistaDisp_RowCellStyle;
        //
        // FrmIxriZoToGo
        //
        AutoScroll = true;
        AutoScrollMinSize = new Size(0, 580);
        ClientSize = new Size(1044, 700);
        Controls.Add(tlpRaiz);
        MinimumSize = new Size(600, 400);
        Name = "FrmIxriZoToGo";
        StartPosition = FormStartPosition.CenterScreen;
        Text = "IxriZo ToGo";
        FormClosed += FrmIxriZoToGo_FormClosed;
        Load += FrmIxriZoToGo_Load;
        tlpRaiz.ResumeLayout(false);
        tlpRaiz.PerformLayout();
        flpGenerar.ResumeLayout(false);
        flpGenerar.PerformLayout();
        flpAlcance.ResumeLayout(false);
        flpAlcance.PerformLayout();
        ((ISupportInitialize)radioAlcance.Properties).EndInit();
        ((ISupportInitialize)listaTiendas).EndInit();
        flpCodigo.ResumeLayout(false);
        flpCodigo.PerformLayout();
        flpCodigoFila.ResumeLayout(false);
        flpCodigoFila.PerformLayout();
        ((ISupportInitialize)txtCodigo.Properties).EndInit();
        flpVivo.ResumeLayout(false);
        flpVivo.PerformLayout();
        flpCliente.ResumeLayout(false);
        flpCliente.PerformLayout();
        ((ISupportInitialize)txtToGoCliente.Properties).EndInit();
        flpSecreto.ResumeLayout(false);
        flpSecreto.PerformLayout();
        ((ISupportInitialize)txtToGoSecreto.Properties).EndInit();
        flpApi.ResumeLayout(false);
        flpApi.PerformLayout();
        ((ISupportInitialize)txtToGoUrl.Properties).EndInit();
        flpPendTitulo.ResumeLayout(false);
        flpPendTitulo.PerformLayout();
        ((ISupportInitialize)gridPend).EndInit();
        ((ISupportInitialize)vistaPend).EndInit();
        flpDispTitulo.ResumeLayout(false);
        flpDispTitulo.PerformLayout();
        ((ISupportInitialize)gridDisp).EndInit();
        ((ISupportInitialize)vistaDisp).EndInit();
        ResumeLayout(false);
        PerformLayout();
    }
}
