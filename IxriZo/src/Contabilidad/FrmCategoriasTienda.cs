/*
 * Maintains the store categories used by accounting, each category's per-role account overrides,
 * and which category each store belongs to, all through CategoriaTiendaRepo. Load checks access
 * and whether the tables exist. Recargar then fills the category table, the stores grid and the
 * accounts grid, in that order. The focused row of the categories grid is the shared selection:
 * Seleccionada rebuilds a CategoriaTienda from its cells for the edit, toggle, delete and account
 * actions. Account cells are saved as soon as they are edited, while catalog edits and store
 * assignment go through small modal dialogs that reload everything after a successful save.
 */
using System.Data;
using DevExpress.XtraEditors;
using DevExpress.XtraGrid;
using DevExpress.XtraGrid.Views.Base;
using DevExpress.XtraGrid.Views.Grid;
using DevExpress.XtraTab;
using IxriZo.Core.Contabilidad;
using IxriZo.Reportes;

namespace IxriZo.Contabilidad;

public class FrmCategoriasTienda : XtraForm
{
    /// <summary>
    /// True while RecargarCuentas is filling the accounts grid, and VistaCuentas_CellValueChanged
    /// returns early while it is set, so the reload is never written back as account edits. It is
    /// reset in a finally block even when the read fails.
    /// </summary>
    private bool _cargandoCuentas;

    private System.ComponentModel.IContainer? components;
    private FlowLayoutPanel panelBotones;
    private SimpleButton btnNueva;
    private SimpleButton btnEditar;
    private SimpleButton btnDesactivar;
    private SimpleButton btnBorrar;
    private SimpleButton btnCerrar;
    private CheckEdit chkVerInactivas;
    private XtraTabControl tabs;
    private XtraTabPage pagCategorias;
    private GridControl gridCategorias;
    private GridView vistaCategorias;
    private XtraTabPage pagCuentas;
    private GridControl gridCuentas;
    private GridView vistaCuentas;
    private XtraTabPage pagTiendas;
    private GridControl gridTiendas;
    private GridView vistaTiendas;
    private PanelControl panelPie;
    private LabelControl lblAyuda;

    /// <summary>
    /// Backing table for the categories grid. Its column names are the keys Seleccionada reads
    /// back, so renaming a column here means renaming it there too.
    /// </summary>
    private readonly DataTable _dtCat = new();

    public FrmCategoriasTienda()
    {
        InitializeComponent();
        ConfigurarUi();
    }

    /// <summary>
    /// Builds the schema of both backing tables before any data arrives. _dtCuentas is declared
    /// further down, but as a field initializer it already exists when the constructor calls this.
    /// </summary>
    private void ConfigurarUi()
    {
        GridViewHelper.AplicarTodasMejoras(vistaCategorias);
        GridViewHelper.AplicarTodasMejoras(vistaTiendas);

        _dtCat.Columns.Add("Id", typeof(int));
        _dtCat.Columns.Add("Categoría", typeof(string));
        _dtCat.Columns.Add("Descripción", typeof(string));
        _dtCat.Columns.Add("Cuentas", typeof(int));
        _dtCat.Columns.Add("Tiendas", typeof(int));
        _dtCat.Columns.Add("Activa", typeof(string));
        _dtCat.Columns.Add("Orden", typeof(int));
        gridCategorias.DataSource = _dtCat;

        // "general" = la cuenta que aplica a todas las tiendas para ese rol.
        // "de la categoría" = la anulación de ESTA categoría para ese rol.
        _dtCuentas.Columns.Add("Rol", typeof(string));
        _dtCuentas.Columns.Add("Descripción", typeof(string));
        // Shows the general account read-only; only the next column is editable, and
        // VistaCuentas_CellValueChanged persists it.
        _dtCuentas.Columns.Add("Cuenta general", typeof(string));
        _dtCuentas.Columns.Add("Cuenta de esta categoría", typeof(string));
        gridCuentas.DataSource = _dtCuentas;
    }

    /// <summary>
    /// Wired to Load at the end of InitializeComponent.
    /// </summary>
    private void FrmCategoriasTienda_Load(object? sender, EventArgs e)
    {
        // Esta ventana es de la central: si se abre por error en una franquicia,
        // mejor una pantalla clara que SQL amarillo.
        if (ContabilidadAcceso.CerrarSiFranquicia(this)) return;

        // Si la migración no ha corrido, lo decimos claro y no tocamos nada.
        bool hayTablas;
        // If the query fails, the four catalog buttons are disabled and the grids stay empty. The
        // value returned by ErroresUi.Registrar is shown to the user as the folio.
        try { hayTablas = CategoriaTiendaRepo.Disponible(); }
        catch (Exception ex)
        {
            lblAyuda.Text = $"No se pudo consultar la base (folio {IxriZo.Diagnostico.ErroresUi.Registrar("FrmCategoriasTienda.Load", ex)}). "
                          + "Cierre y vuelva a abrir esta ventana.";
            btnNueva.Enabled = btnEditar.Enabled
                = btnBorrar.Enabled = btnDesactivar.Enabled = false; return;
        }
        if (!hayTablas)
        {
            lblAyuda.Text = "Las tablas de categorías de tienda todavía no existen en esta base. "
                          + "Corra Verificar / reparar tablas.";
            btnNueva.Enabled = btnEditar.Enabled
                = btnBorrar.Enabled = btnDesactivar.Enabled = false; return;
        }
        // Reached only when the tables exist; until RecargarLeido replaces it, the help label
        // keeps its designer text.
        Recargar();
    }

    private void Recargar()
    {
        _dtCat.Rows.Clear();
        try { RecargarLeido(); }
        catch (Exception ex)
        {
            // The table is cleared both before and after a failed read, so a half-filled catalog
            // is never left on screen. The stores grid and the accounts table are emptied too,
            // because they come from the same reload.
            _dtCat.Rows.Clear(); gridTiendas.DataSource = null; _dtCuentas.Rows.Clear();
            lblAyuda.Text = "No se pudieron leer las categorías, las tiendas o sus cuentas (folio "
                + IxriZo.Diagnostico.ErroresUi.Registrar("FrmCategoriasTienda.Recargar", ex) + "). Vuelva a intentarlo; "
                + "lo que se ve no es el catálogo.";
        }
    }

    /// <summary>
    /// Counts stores per category by scanning the whole store table once per category, and asks the
    /// repo for each category's accounts. The accounts column is the number of override rows, not
    /// the number of roles.
    /// </summary>
    private void RecargarLeido()
    {
        var cats = CategoriaTiendaRepo.Listar(chkVerInactivas.Checked);
        var tiendas = CategoriaTiendaRepo.Tiendas();
        foreach (var c in cats)
        {
            // Null ids are skipped before conversion; store rows with IdCategoriaTienda 3, 3, null
            // and 5 give category 3 a count of 2.
            int nTiendas = tiendas.Rows.Cast<DataRow>()
                .Count(r => r["IdCategoriaTienda"] != DBNull.Value
                         && Convert.ToInt32(r["IdCategoriaTienda"]) == c.Id);
            _dtCat.Rows.Add(c.Id, c.Nombre, c.Descripcion, CategoriaTiendaRepo.Cuentas(c.Id).Count,
                            nTiendas, c.Activo ? "Sí" : "No", c.Orden);
        }
        // A store counts as classified when its category id is non-null and greater than zero,
        // matching the 0 this form sends for «(sin clasificar)». With the rows above this gives 3.
        int clasificadas = tiendas.Rows.Cast<DataRow>().Count(r =>
            r["IdCategoriaTienda"] != DBNull.Value && Convert.ToInt32(r["IdCategoriaTienda"]) > 0);
        // Picks one of three help texts: no categories yet, categories but no classified store, or
        // the count of classified stores.
        lblAyuda.Text = cats.Count == 0
            ? "Todavía no hay categorías. Mientras no clasifique ninguna tienda, la contabilidad sale exactamente como hoy."
            : clasificadas == 0
                ? $"Hay {cats.Count} categoría(s), pero NINGUNA tienda está clasificada todavía: "
                + "la contabilidad sigue saliendo como hoy. Asígnelas en la pestaña «Tiendas»."
                : $"{clasificadas} tienda(s) clasificada(s). Una categoría ya usada no se borra: "
                + "se desactiva.";
        vistaCategorias.BestFitColumns();
        // Stores and accounts load last, because RecargarCuentas reads the focused category row
        // and so needs _dtCat already filled.
        RecargarTiendas();
        RecargarCuentas();
    }

    /// <summary>
    /// Rebuilds the focused category from grid cells instead of re-reading the repo, so saves send
    /// exactly what is displayed. It returns null when no row is focused (negative handle, as in an
    /// empty grid) or the row has no Id. Activo is true only for the exact text "Sí", and an Orden
    /// that is not an int becomes 0.
    /// </summary>
    private CategoriaTienda? Seleccionada()
    {
        int row = vistaCategorias.FocusedRowHandle;
        if (row < 0) return null;
        object? id = vistaCategorias.GetRowCellValue(row, "Id");
        if (id is null || id == DBNull.Value) return null;
        return new CategoriaTienda
        {
            Id          = Convert.ToInt32(id),
            Nombre      = vistaCategorias.GetRowCellValue(row, "Categoría")?.ToString() ?? string.Empty,
            Descripcion = vistaCategorias.GetRowCellValue(row, "Descripción")?.ToString() ?? string.Empty,
            Orden       = vistaCategorias.GetRowCellValue(row, "Orden") is int o ? o : 0,
            Activo      = string.Equals(vistaCategorias.GetRowCellValue(row, "Activa")?.ToString(),
                                        "Sí", StringComparison.Ordinal),
        };
    }

    /// <summary>
    /// The new instance goes through the same dialog and save path as an edit; Editar chooses the
    /// title and the default active state from its Id.
    /// </summary>
    private void BtnNueva_Click(object sender, EventArgs e) => Editar(new CategoriaTienda());

    private void BtnEditar_Click(object sender, EventArgs e)
    {
        CategoriaTienda? c = Seleccionada();
        if (c is null) { Avisar("Seleccione una categoría."); return; }
        Editar(c);
    }

    private void VistaCategorias_DoubleClick(object sender, EventArgs e) => BtnEditar_Click(sender, e);
    private void ChkVerInactivas_CheckedChanged(object sender, EventArgs e) => Recargar();

    private void BtnDesactivar_Click(object sender, EventArgs e)
    {
        CategoriaTienda? c = Seleccionada();
        if (c is null) { Avisar("Seleccione una categoría."); return; }
        // Desactivar es el modo seguro de "borrar": deja de ofrecerse pero lo ya capturado se conserva.
        c.Activo = !c.Activo;
        try { CategoriaTiendaRepo.Guardar(c); } catch (Exception ex) { Avisar("No se pudo guardar: " + ex.Message); return; }
        Recargar();
    }

    private void BtnBorrar_Click(object sender, EventArgs e)
    {
        CategoriaTienda? c = Seleccionada();
        if (c is null) { Avisar("Seleccione una categoría."); return; }
        // A category in use is refused outright. Otherwise the confirmation defaults to No
        // (Button2), and its text tells the user that the category's accounts are removed too.
        if (CategoriaTiendaRepo.EstaEnUso(c.Id))
        {
            Avisar($"La categoría «{c.Nombre}» ya está asignada a alguna tienda, así que no se puede borrar: "
                 + "use «Activar / desactivar» para que deje de ofrecerse sin romper lo ya contabilizado.");
            return;
        }
        if (XtraMessageBox.Show(
                $"¿Borrar la categoría «{c.Nombre}»?\r\n\r\n"
              + "Ninguna tienda la usa, así que no deja hueco.\r\nSe borran también sus cuentas capturadas.",
                "Borrar categoría", MessageBoxButtons.YesNo, MessageBoxIcon.Question,
                MessageBoxDefaultButton.Button2) != DialogResult.Yes) return;
        try { CategoriaTiendaRepo.Borrar(c.Id); } catch (Exception ex) { Avisar("No se pudo borrar: " + ex.Message); return; }
        Recargar();
    }

    private void BtnCerrar_Click(object sender, EventArgs e) => Close();
    private static void Avisar(string texto) =>
        XtraMessageBox.Show(texto, "Categorías de tiendas", MessageBoxButtons.OK, MessageBoxIcon.Information);

    /// <summary>Captura del catálogo con TextEdit/SpinEdit/CheckEdit.</summary>
    private void Editar(CategoriaTienda cat)
    {
        // Builds the dialog in code and edits cat in place. Guardar has DialogResult None, so the
        // dialog stays open on validation or save errors and is closed only from the click handler
        // after a successful save.
        using var dlg = new XtraForm { Text = cat.Id > 0 ? "Editar categoría" : "Nueva categoría",
            FormBorderStyle = FormBorderStyle.FixedDialog, StartPosition = FormStartPosition.CenterParent,
            MaximizeBox = false, MinimizeBox = false, ClientSize = new System.Drawing.Size(520, 200) };

        var lblN = new LabelControl { Text = "Nombre:", Location = new System.Drawing.Point(16, 20) };
        var txtN = new TextEdit { Location = new System.Drawing.Point(120, 17), Width = 380, EditValue = cat.Nombre };
        txtN.Properties.MaxLength = 80;
        var lblD = new LabelControl { Text = "Descripción:", Location = new System.Drawing.Point(16, 54) };
        var txtD = new TextEdit { Location = new System.Drawing.Point(120, 51), Width = 380, EditValue = cat.Descripcion };
        txtD.Properties.MaxLength = 300;
        var lblO = new LabelControl { Text = "Orden:", Location = new System.Drawing.Point(16, 88) };
        var spnOr = new SpinEdit { Location = new System.Drawing.Point(120, 85), Width = 90, EditValue = cat.Orden };
        spnOr.Properties.IsFloatValue = false;
        // New categories (Id 0) start checked; existing ones show their current state.
        var chkAc = new CheckEdit { Text = "Activa (se ofrece al clasificar tiendas)",
            Location = new System.Drawing.Point(120, 118), Width = 380, Checked = cat.Id == 0 || cat.Activo };

        var btnOk = new SimpleButton { Text = "&Guardar", DialogResult = DialogResult.None,
                                       Location = new System.Drawing.Point(300, 155), Size = new System.Drawing.Size(100, 30) };
        var btnCancel = new SimpleButton { Text = "Cancelar", DialogResult = DialogResult.Cancel,
                                       Location = new System.Drawing.Point(408, 155), Size = new System.Drawing.Size(100, 30) };
        btnOk.Click += (_, _) =>
        {
            string nombre = txtN.Text.Trim();
            // A blank or whitespace-only name is rejected before anything is assigned. The
            // description is trimmed and may be empty.
            if (nombre.Length == 0) { Avisar("Capture el nombre de la categoría."); return; }
            cat.Nombre = nombre;
            cat.Descripcion = txtD.Text.Trim();
            cat.Orden = Convert.ToInt32(spnOr.Value);
            cat.Activo = chkAc.Checked;
            try { CategoriaTiendaRepo.Guardar(cat); }
            catch (Exception ex)
            {
                // A save error whose message names the unique index UX_CategoriaTienda_Nombre is
                // shown as a duplicate-name warning; any other error shows its raw message.
                Avisar(ex.Message.Contains("UX_CategoriaTienda_Nombre", StringComparison.OrdinalIgnoreCase)
                    ? $"Ya hay otra categoría activa que se llama «{nombre}»."
                    : "No se pudo guardar: " + ex.Message);
                return;
            }
            dlg.DialogResult = DialogResult.OK;
            dlg.Close();
        };
        dlg.Controls.AddRange(new System.Windows.Forms.Control[] { lblN, txtN, lblD, txtD, lblO, spnOr, chkAc, btnOk, btnCancel });
        dlg.AcceptButton = btnOk; dlg.CancelButton = btnCancel;
        // Cancelling or closing the window skips the reload.
        if (dlg.ShowDialog(this) == DialogResult.OK) Recargar();
    }

    // ── Cuentas de la categoría ───────────────────────────────────────────

    private readonly DataTable _dtCuentas = new();

    /// <summary>
    /// Fills one row per role: the fixed roles with their descriptions, plus any role found only
    /// among the general accounts or this category's overrides. Roles are merged
    /// case-insensitively, keep the first non-empty description, and are sorted by name. Example:
    /// fixed "IVA", general also has "Caja", and the category has "caja"; this gives rows Caja and
    /// IVA, with the override shown on Caja because the propias lookup ignores case.
    /// </summary>
    private void RecargarCuentas()
    {
        _cargandoCuentas = true;
        try
        {
        _dtCuentas.Rows.Clear();
        CategoriaTienda? c = Seleccionada();
        pagCuentas.Text = c is null ? "Cuentas de la categoría" : $"Cuentas de «{c.Nombre}»";
        // With no focused category the table stays empty and the tab keeps its generic title.
        if (c is null) return;

        var general = LeerGeneral();
        // Several overrides for one role, compared case-insensitively, collapse to the first code
        // returned.
        var propias = CategoriaTiendaRepo.Cuentas(c.Id)
            .GroupBy(x => x.Rol, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.First().Codigo, StringComparer.OrdinalIgnoreCase);

        foreach (var r in RolesCuenta.Fijos
                          .Select(f => (Rol: f.Clave, Desc: f.Descripcion))
                          .Concat(general.Keys.Where(k => !RolesCuenta.Fijos.Any(f =>
                                        string.Equals(f.Clave, k, StringComparison.OrdinalIgnoreCase)))
                                            .Select(k => (Rol: k, Desc: string.Empty)))
                          .Concat(propias.Keys.Select(k => (Rol: k, Desc: string.Empty)))
                          .GroupBy(x => x.Rol, StringComparer.OrdinalIgnoreCase)
                          .Select(g => (Rol: g.Key,
                                        Desc: g.Select(x => x.Desc).FirstOrDefault(d => d.Length > 0) ?? string.Empty))
                          .OrderBy(x => x.Rol, StringComparer.OrdinalIgnoreCase))
        {
            _dtCuentas.Rows.Add(r.Rol, r.Desc,
                general.TryGetValue(r.Rol, out var g) ? g : string.Empty,
                propias.TryGetValue(r.Rol, out var p) ? p : string.Empty);
        }

        // El rol es la identidad de fila: no se edita ni se repite.
        if (vistaCuentas.Columns["Rol"] is { } colRol) colRol.OptionsColumn.AllowEdit = false;
        if (vistaCuentas.Columns["Descripción"] is { } colDesc) colDesc.OptionsColumn.AllowEdit = false;
        // Leaves «Cuenta de esta categoría» as the only editable column. The columns can be looked
        // up here because the grid builds them from _dtCuentas.
        if (vistaCuentas.Columns["Cuenta general"] is { } colGen) colGen.OptionsColumn.AllowEdit = false;
        vistaCuentas.BestFitColumns();
        }
        catch (Exception ex)
        {
            // On a failed read the grid is emptied and both the tab title and the help label say
            // so, so no stale accounts stay visible.
            _dtCuentas.Rows.Clear();
            pagCuentas.Text = "Cuentas de la categoría (no se pudieron leer)";
            lblAyuda.Text = "No se pudieron leer las cuentas de la categoría (folio "
                          + IxriZo.Diagnostico.ErroresUi.Registrar("FrmCategoriasTienda.Cuentas", ex)
                          + "). Vuelva a elegirla.";
        }
        finally { _cargandoCuentas = false; }
    }

    /// <summary>La cuenta general de cada rol.</summary>
    private static Dictionary<string, string> LeerGeneral()
    {
        // Opens a connection only for this read and disposes it when the method returns.
        using var cn = IxriZo.Helpers.SqlConnectionFactory.OpenNew();
        return PolizaPeriodoService.LeerCuentasPorRol(cn);
    }

    /// <summary>
    /// Saves one override as soon as a cell is edited, keyed by the focused category and the row's
    /// role. The trimmed input decides between deleting and saving. Edits in any other column, or
    /// rows with no role, are ignored.
    /// </summary>
    private void VistaCuentas_CellValueChanged(object sender, CellValueChangedEventArgs e)
    {
        if (_cargandoCuentas) return;                      // ver _cargandoCuentas
        if (e.Column?.FieldName != "Cuenta de esta categoría") return;
        CategoriaTienda? c = Seleccionada();
        if (c is null) return;
        string rol = vistaCuentas.GetRowCellValue(e.RowHandle, "Rol")?.ToString() ?? string.Empty;
        string cod = (e.Value?.ToString() ?? string.Empty).Trim();
        if (rol.Length == 0) return;

        // Vacío: se borra la cuenta de la categoría y se vuelve a la general.
        try
        {
            if (cod.Length == 0) CategoriaTiendaRepo.BorrarCuenta(c.Id, rol);
            else CategoriaTiendaRepo.GuardarCuenta(c.Id, rol, cod);
        }
        catch (Exception ex) { Avisar("No se pudo guardar la cuenta: " + ex.Message); }
    }

    // ── Asignación de cada tienda ─────────────────────────────────────────

    private void RecargarTiendas()
    {
        // Binds a freshly read store table each time. IdCategoriaTienda stays in the data so
        // VistaTiendas_DoubleClick can read it, but the column is hidden.
        gridTiendas.DataSource = CategoriaTiendaRepo.Tiendas();
        if (vistaTiendas.Columns["IdCategoriaTienda"] is { } col) col.Visible = false;
        vistaTiendas.BestFitColumns();
    }

    /// <summary>
    /// Only active categories are offered. Combo index 0 is «(sin clasificar)» and index i maps to
    /// activas[i - 1]. Example: active ids [4, 7] with the store on 7 give FindIndex 1 and
    /// SelectedIndex 2, and saving index 2 sends activas[1].Id = 7. A store whose category is not
    /// in the list opens on «(sin clasificar)».
    /// </summary>
    private void VistaTiendas_DoubleClick(object sender, EventArgs e)
    {
        int row = vistaTiendas.FocusedRowHandle;
        if (row < 0) return;
        object? idObj = vistaTiendas.GetRowCellValue(row, "IdTienda");
        if (idObj is null || idObj == DBNull.Value) return;
        int idTienda = Convert.ToInt32(idObj);
        string nombre = vistaTiendas.GetRowCellValue(row, "Nombre")?.ToString() ?? string.Empty;

        List<CategoriaTienda> activas;
        try { activas = CategoriaTiendaRepo.Listar(false); }
        catch (Exception ex) { Avisar("No se pudieron leer las categorías: " + ex.Message); return; }
        using var dlg = new XtraForm { Text = "Categoría de la tienda",
            FormBorderStyle = FormBorderStyle.FixedDialog, StartPosition = FormStartPosition.CenterParent,
            MaximizeBox = false, MinimizeBox = false, ClientSize = new System.Drawing.Size(460, 140) };
        var lblT = new LabelControl { Text = "Tienda: " + nombre, Location = new System.Drawing.Point(16, 20),
                                      AutoSizeMode = LabelAutoSizeMode.Horizontal, Width = 420 };
        var cmb = new ComboBoxEdit { Location = new System.Drawing.Point(16, 50), Width = 420 };
        // Typing is disabled, so the choice is always one of the listed items.
        cmb.Properties.TextEditStyle = DevExpress.XtraEditors.Controls.TextEditStyles.DisableTextEditor;
        cmb.Properties.Items.Add("(sin clasificar)");
        foreach (var a in activas) cmb.Properties.Items.Add(a.Nombre);
        object? catObj = vistaTiendas.GetRowCellValue(row, "IdCategoriaTienda");
        int idActual = catObj is null || catObj == DBNull.Value ? 0 : Convert.ToInt32(catObj);
        int idx = activas.FindIndex(c => c.Id == idActual);
        cmb.SelectedIndex = idx >= 0 ? idx + 1 : 0;

        // With no DialogResult set, the dialog closes only after AsignarCategoria succeeds, and
        // Recargar then refreshes counts and grids.
        var btnOk = new SimpleButton { Text = "&Guardar", Location = new System.Drawing.Point(240, 95), Size = new System.Drawing.Size(100, 30) };
        var btnCancel = new SimpleButton { Text = "Cancelar", DialogResult = DialogResult.Cancel,
                                       Location = new System.Drawing.Point(348, 95), Size = new System.Drawing.Size(100, 30) };
        btnOk.Click += (_, _) =>
        {
            int sel = cmb.SelectedIndex;
            int idNuevo = sel <= 0 ? 0 : activas[sel - 1].Id;   // 0 = sin clasificar
            try { CategoriaTiendaRepo.AsignarCategoria(idTienda, idNuevo); }
            catch (Exception ex) { Avisar("No se pudo asignar: " + ex.Message); return; }
            dlg.DialogResult = DialogResult.OK;
            dlg.Close();
        };
        dlg.Controls.AddRange(new System.Windows.Forms.Control[] { lblT, cmb, btnOk, btnCancel });
        dlg.AcceptButton = btnOk; dlg.CancelButton = btnCancel;
        if (dlg.ShowDialog(this) == DialogResult.OK) Recargar();
    }

    /// <summary>
    /// Disposes the designer container only on explicit disposal, then lets the base form release
    /// its controls.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        if (disposing && components != null) components.Dispose();
        base.Dispose(disposing);
    }

    /// <summary>
    /// Builds the layout and wires the events. The categories and stores views are read-only while
    /// the accounts view stays editable, a focus change in the categories view reloads the accounts
    /// tab, and Load is hooked last.
    /// </summary>
    private void InitializeComponent()
    {
        panelBotones = new FlowLayoutPanel();
        btnNueva = new SimpleButton();
        btnEditar = new SimpleButton();
        btnDesactivar = new SimpleButton();
        btnBorrar = new SimpleButton();
        chkVerInactivas = new CheckEdit();
        btnCerrar = new SimpleButton();
        tabs = new XtraTabControl();
        pagCategorias = new XtraTabPage();
        gridCategorias = new GridControl();
        vistaCategorias = new GridView();
        pagCuentas = new XtraTabPage();
        gridCuentas = new GridControl();
        vistaCuentas = new GridView();
        pagTiendas = new XtraTabPage();
        gridTiendas = new GridControl();
        vistaTiendas = new GridView();
        panelPie = new PanelControl();
        lblAyuda = new LabelControl();
        SuspendLayout();

        panelBotones.AutoSize = true;
        panelBotones.AutoSizeMode = AutoSizeMode.GrowAndShrink;
        panelBotones.Dock = DockStyle.Top;
        panelBotones.Location = new System.Drawing.Point(0, 0);
        panelBotones.MinimumSize = new System.Drawing.Size(0, 46);
        panelBotones.Name = "panelBotones";
        panelBotones.Padding = new Padding(8, 8, 8, 8);
        panelBotones.WrapContents = true;
        panelBotones.Size = new System.Drawing.Size(880, 46);
        panelBotones.TabIndex = 0;

        btnNueva.Name = "btnNueva";
        btnNueva.Size = new System.Drawing.Size(110, 28);
        btnNueva.TabIndex = 0;
        btnNueva.Text = "&Nueva categoría";
        btnNueva.Click += BtnNueva_Click;

        btnEditar.Name = "btnEditar";
        btnEditar.Size = new System.Drawing.Size(90, 28);
        btnEditar.TabIndex = 1;
        btnEditar.Text = "&Editar";
        btnEditar.Click += BtnEditar_Click;

        btnDesactivar.Name = "btnDesactivar";
        btnDesactivar.Size = new System.Drawing.Size(130, 28);
        btnDesactivar.TabIndex = 2;
        btnDesactivar.Text = "Activar / &desactivar";
        btnDesactivar.Click += BtnDesactivar_Click;

        btnBorrar.Name = "btnBorrar";
        btnBorrar.Size = new System.Drawing.Size(90, 28);
        btnBorrar.TabIndex = 3;
        btnBorrar.Text = "&Borrar";
        btnBorrar.Click += BtnBorrar_Click;

        chkVerInactivas.Name = "chkVerInactivas";
        chkVerInactivas.Size = new System.Drawing.Size(190, 20);
        chkVerInactivas.TabIndex = 4;
        chkVerInactivas.Text = "Ver también las desactivadas";
        chkVerInactivas.CheckedChanged += ChkVerInactivas_CheckedChanged;

        btnCerrar.Name = "btnCerrar";
        btnCerrar.Size = new System.Drawing.Size(100, 28);
        btnCerrar.TabIndex = 5;
        btnCerrar.Text = "&Cerrar";
        btnCerrar.Click += BtnCerrar_Click;

        tabs.Dock = DockStyle.Fill;
        tabs.Location = new System.Drawing.Point(0, 46);
        tabs.Name = "tabs";
        tabs.SelectedTabPage = pagCategorias;
        tabs.Size = new System.Drawing.Size(880, 388);
        tabs.TabIndex = 1;
        tabs.TabPages.AddRange(new XtraTabPage[] { pagCategorias, pagCuentas, pagTiendas });

        pagCategorias.Name = "pagCategorias";
        pagCategorias.Size = new System.Drawing.Size(878, 360);
        pagCategorias.Text = "Categorías";

        gridCategorias.Dock = DockStyle.Fill;
        gridCategorias.Location = new System.Drawing.Point(0, 0);
        gridCategorias.MainView = vistaCategorias;
        gridCategorias.Name = "gridCategorias";
        gridCategorias.Size = new System.Drawing.Size(878, 360);
        gridCategorias.TabIndex = 0;
        gridCategorias.ViewCollection.AddRange(new BaseView[] { vistaCategorias });

        vistaCategorias.GridControl = gridCategorias;
        vistaCategorias.Name = "vistaCategorias";
        vistaCategorias.OptionsBehavior.Editable = false;
        vistaCategorias.OptionsView.ShowGroupPanel = false;
        vistaCategorias.DoubleClick += VistaCategorias_DoubleClick;
        vistaCategorias.FocusedRowChanged += (_, _) => RecargarCuentas();

        pagCuentas.Name = "pagCuentas";
        pagCuentas.Size = new System.Drawing.Size(878, 360);
        pagCuentas.Text = "Cuentas de la categoría";

        gridCuentas.Dock = DockStyle.Fill;
        gridCuentas.Location = new System.Drawing.Point(0, 0);
        gridCuentas.MainView = vistaCuentas;
        gridCuentas.Name = "gridCuentas";
        gridCuentas.Size = new System.Drawing.Size(878, 360);
        gridCuentas.TabIndex = 0;
        gridCuentas.ViewCollection.AddRange(new BaseView[] { vistaCuentas });

        vistaCuentas.GridControl = gridCuentas;
        vistaCuentas.Name = "vistaCuentas";
        vistaCuentas.OptionsView.ShowGroupPanel = false;
        vistaCuentas.CellValueChanged += VistaCuentas_CellValueChanged;

        pagTiendas.Name = "pagTiendas";
        pagTiendas.Size = new System.Drawing.Size(878, 360);
        pagTiendas.Text = "Tiendas";

        gridTiendas.Dock = DockStyle.Fill;
        gridTiendas.Location = new System.Drawing.Point(0, 0);
        gridTiendas.MainView = vistaTiendas;
        gridTiendas.Name = "gridTiendas";
        gridTiendas.Size = new System.Drawing.Size(878, 360);
        gridTiendas.TabIndex = 0;
        gridTiendas.ViewCollection.AddRange(new BaseView[] { vistaTiendas });

        vistaTiendas.GridControl = gridTiendas;
        vistaTiendas.Name = "vistaTiendas";
        vistaTiendas.OptionsBehavior.Editable = false;
        vistaTiendas.OptionsView.ShowGroupPanel = false;
        vistaTiendas.DoubleClick += VistaTiendas_DoubleClick;

        panelPie.Dock = DockStyle.Bottom;
        panelPie.Location = new System.Drawing.Point(0, 434);
        panelPie.Name = "panelPie";
        panelPie.Size = new System.Drawing.Size(880, 34);
        panelPie.TabIndex = 2;

        lblAyuda.AutoSizeMode = LabelAutoSizeMode.Horizontal;
        lblAyuda.Dock = DockStyle.Fill;
        lblAyuda.Location = new System.Drawing.Point(2, 2);
        lblAyuda.Name = "lblAyuda";
        lblAyuda.Padding = new Padding(10, 0, 10, 0);
        lblAyuda.Size = new System.Drawing.Size(876, 30);
        lblAyuda.TabIndex = 0;
        lblAyuda.Text = "Sin tiendas clasificadas, la contabilidad sale exactamente como hoy. Una categoría ya usada no se borra: se desactiva.";

        ClientSize = new System.Drawing.Size(880, 468);
        Controls.Add(tabs);
        Controls.Add(panelPie);
        Controls.Add(panelBotones);
        MinimumSize = new System.Drawing.Size(660, 360);
        Name = "FrmCategoriasTienda";
        StartPosition = FormStartPosition.CenterScreen;
        Text = "Categorías de tiendas (contabilidad)";

        panelBotones.Controls.Add(btnNueva);
        panelBotones.Controls.Add(btnEditar);
        panelBotones.Controls.Add(btnDesactivar);
        panelBotones.Controls.Add(btnBorrar);
        panelBotones.Controls.Add(chkVerInactivas);
        panelBotones.Controls.Add(btnCerrar);
        pagCategorias.Controls.Add(gridCategorias);
        pagCuentas.Controls.Add(gridCuentas);
        pagTiendas.Controls.Add(gridTiendas);
        panelPie.Controls.Add(lblAyuda);

        Load += FrmCategoriasTienda_Load;
        ResumeLayout(false);
    }
}
