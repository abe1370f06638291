/*
 * Catalog form for cost centers. Loading checks access and whether the schema exists, fills the
 * store lookup, lists the catalog in the grid and clears the editors. Focusing a grid row copies
 * that row into the editors and sets `_idEnEdicion`. Saving sends the editor values to
 * `CentrosCostoService.Guardar` along with that id, where null means a new record, and keeps the
 * returned value for later saves. Deleting works on `_idEnEdicion`, and if the service refuses
 * with `InvalidOperationException`, the form offers to deactivate the center through the save path
 * instead.
 */
namespace IxriZo.Contabilidad;

/// <summary>
/// Catálogo de centros de costo: «una tienda, la cocina, un proyecto».
/// Marcar un centro con una tienda en <c>IdTienda</c> hace que toda póliza de
/// esa tienda le caiga sin que nadie lo elija, también la ya contabilizada.
/// Los centros sin tienda se eligen a mano en cada partida de la captura de pólizas.
/// </summary>
public partial class FrmCentrosCosto : DevExpress.XtraEditors.XtraForm
{
    public FrmCentrosCosto()
    {
        InitializeComponent();
        // `ConfigurarUi` runs after `InitializeComponent` because `viewCentros` has to exist
        // before the grid helper is applied to it.
        ConfigurarUi();
    }

    private void ConfigurarUi()
    {
        IxriZo.Reportes.GridViewHelper.AplicarTodasMejoras(viewCentros);
    }

    /// <summary>
    /// Centro en edición; <c>null</c> en «Nuevo».
    /// </summary>
    private int? _idEnEdicion;

    // =========================================================== Carga

    private void FrmCentrosCosto_Load(object sender, EventArgs e)
    {
        // When `CerrarSiFranquicia` returns true, loading stops here and nothing else is set up.
        if (ContabilidadAcceso.CerrarSiFranquicia(this)) return;

        var sonda = CentrosCostoService.SondearEsquema();
        // When the probe reports the tables are unavailable, the editors and the Nuevo, Guardar
        // and Borrar buttons are disabled and the grid is never filled, so only Cerrar remains
        // usable.
        if (!sonda.Disponible)
        {
            lblEstado.Text = IxriZo.Helpers.SondaEsquema.Texto(sonda,
                "Esta base todavía no tiene los centros de costo. Se crean con Administración → Verificar/Reparar tablas (migración V699).");
            flpEdicion.Enabled = btnGuardar.Enabled = btnBorrar.Enabled = btnNuevo.Enabled = false;
            return;
        }

        try
        {
            // A failure here is only logged, so the form still opens with an empty store lookup
            // and centers can be edited without a store.
            var dtTiendas = CentrosCostoService.Tiendas();
            lkpTienda.Properties.DataSource = dtTiendas;
            lkpTienda.Properties.DisplayMember = "Nombre";
            lkpTienda.Properties.ValueMember   = "IdTienda";
            lkpTienda.Properties.NullText      = "(ninguna: se elige a mano)";
            lkpTienda.Properties.Columns.Clear();
            lkpTienda.Properties.Columns.Add(new DevExpress.XtraEditors.Controls.LookUpColumnInfo("Nombre", "Tienda"));
        }
        catch (Exception ex) { IxriZo.Helpers.AppLogger.Warn("[FrmCentrosCosto] tiendas: " + ex.Message); }

        Recargar();
        Limpiar();
    }

    private void Recargar()
    {
        try
        {
            var dt = CentrosCostoService.Listar();
            gridCentros.DataSource = dt;
            // The null checks let a result that lacks any of these columns still bind; the key
            // columns are hidden because the editors already show the row.
            var cPk = viewCentros.Columns["IdCentroCosto"]; if (cPk != null) cPk.Visible = false;
            var cTi = viewCentros.Columns["IdTienda"];      if (cTi != null) cTi.Visible = false;
            var cNT = viewCentros.Columns["Tienda"];        if (cNT != null) cNT.Caption = "Centro por omisión de la tienda";

            // For example, 3 rows produce "3 centro(s) de costo. …", while 0 rows produce the
            // guidance for an empty catalog.
            lblEstado.Text = dt.Rows.Count == 0
                ? "El catálogo está vacío. Dé de alta un centro por cada área que quiera "
                  + "medir por separado (una tienda, la cocina, un proyecto). El de una "
                  + "tienda recibe solo todo lo que esa tienda contabiliza."
                : $"{dt.Rows.Count} centro(s) de costo. Seleccione uno para corregirlo o presione «Nuevo».";
        }
        catch (Exception ex)
        {
            IxriZo.Helpers.AppLogger.Error("[FrmCentrosCosto] " + ex.Message, ex);
            lblEstado.Text = "No se pudo leer el catálogo de centros de costo.\r\n" + ex.Message;
        }
    }

    private void viewCentros_FocusedRowChanged(object? sender,
        DevExpress.XtraGrid.Views.Base.FocusedRowChangedEventArgs e)
    {
        // A negative handle, such as when no row is focused, leaves the editors and `_idEnEdicion`
        // unchanged.
        if (e.FocusedRowHandle < 0) return;
        if (viewCentros.GetDataRow(e.FocusedRowHandle) is not System.Data.DataRow fila) return;

        _idEnEdicion    = Convert.ToInt32(fila["IdCentroCosto"]);
        txtClave.Text   = fila["Clave"]?.ToString()  ?? "";
        txtNombre.Text  = fila["Nombre"]?.ToString() ?? "";
        // `DBNull` becomes null so the lookup shows its `NullText`, which marks a center without a
        // store.
        lkpTienda.EditValue = fila["IdTienda"] == DBNull.Value ? null : Convert.ToInt32(fila["IdTienda"]);
        spnOrden.Value  = Convert.ToDecimal(fila["Orden"]);
        chkActivo.Checked = Convert.ToBoolean(fila["Activo"]);
        lblEstado.Text = fila["IdTienda"] == DBNull.Value
            ? "Centro sin tienda: se elige a mano en cada partida de la captura de pólizas."
            : "Centro de una tienda: toda póliza de esa tienda cae aquí sin que nadie lo "
              + "elija, también lo ya contabilizado.";
    }

    // =========================================================== Acciones

    private void btnNuevo_Click(object? sender, EventArgs e) => Limpiar();

    /// <summary>
    /// Setting `_idEnEdicion` back to null makes the next Guardar create a new record; new centers
    /// start active with order 0.
    /// </summary>
    private void Limpiar()
    {
        _idEnEdicion      = null;
        txtClave.Text     = "";
        txtNombre.Text    = "";
        lkpTienda.EditValue = null;
        spnOrden.Value    = 0;
        chkActivo.Checked = true;
    }

    private void btnGuardar_Click(object? sender, EventArgs e)
    {
        if (!IxriZo.Security.RoleGuard.RequirePermission(this, "FUNC_CONT_CONFIG_CUENTAS",
                "capturar el catálogo de centros de costo"))
            return;
        try
        {
            // Only an int `EditValue` counts as a store; null or any other value is sent as no
            // store.
            int? idTienda = lkpTienda.EditValue is int it ? it : (int?)null;
            // Keeping the returned value means a second Guardar after creating a center passes it
            // back as the id instead of null.
            _idEnEdicion = CentrosCostoService.Guardar(
                _idEnEdicion, txtClave.Text, txtNombre.Text, idTienda,
                (int)spnOrden.Value, chkActivo.Checked);

            // `Recargar` rewrites `lblEstado`, so the success text has to come after it.
            Recargar();
            lblEstado.Text = "Centro de costo guardado.";
        }
        catch (InvalidOperationException ex)
        {
            // `InvalidOperationException` is treated as a refusal and shown as a warning with its
            // message; any other exception goes through `ErroresUi`.
            DevExpress.XtraEditors.XtraMessageBox.Show(this, ex.Message, Text,
                MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
        catch (Exception ex)
        {
            IxriZo.Diagnostico.ErroresUi.Mostrar(this, "FrmCentrosCosto.Guardar",
                "No se pudo guardar el centro de costo.", ex);
        }
    }

    private void btnBorrar_Click(object? sender, EventArgs e)
    {
        if (!IxriZo.Security.RoleGuard.RequirePermission(this, "FUNC_CONT_CONFIG_CUENTAS",
                "borrar un centro de costo"))
            return;
        // The id exists only after a grid row has been focused or a save has stored one.
        if (_idEnEdicion is not { } id) { lblEstado.Text = "Seleccione el centro que quiere borrar."; return; }

        if (DevExpress.XtraEditors.XtraMessageBox.Show(this,
                $"¿Borrar el centro «{txtClave.Text} — {txtNombre.Text}»?\n\n" +
                "Solo se borra si nunca se usó.",
                Text, MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;

        try
        {
            CentrosCostoService.Borrar(id);
            // Reload first, then clear the editors so no deleted id stays in `_idEnEdicion`, then
            // set the status text, which `Recargar` would otherwise overwrite.
            Recargar();
            Limpiar();
            lblEstado.Text = "Centro de costo borrado.";
        }
        catch (InvalidOperationException ex)
        {
            // If the user accepts, the checkbox is cleared and `btnGuardar_Click` runs. It checks
            // the permission again and saves all the current editor values with `Activo` set to
            // false.
            if (DevExpress.XtraEditors.XtraMessageBox.Show(this, ex.Message + "\n\n¿Desactivarlo ahora?",
                    Text, MessageBoxButtons.YesNo, MessageBoxIcon.Warning) == DialogResult.Yes)
            { chkActivo.Checked = false; btnGuardar_Click(sender, e); }
        }
        catch (Exception ex)
        {
            IxriZo.Diagnostico.ErroresUi.Mostrar(this, "FrmCentrosCosto.Borrar",
                "No se pudo borrar el centro de costo.", ex);
        }
    }

    private void btnCerrar_Click(object? sender, EventArgs e) => Close();
}
