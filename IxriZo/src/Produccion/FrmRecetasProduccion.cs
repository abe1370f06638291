/*
 * Edits the production recipe of a finished (composite) product. BuscarPT sets the shared product
 * state (_idPT, _clavePT, _nombrePT) and loads the product's active recipe into _dt, the in-memory
 * table bound to the grid. The user then adds input articles or sub-recipes, removes them, and
 * edits quantity, waste and stage in the grid. Guardar turns the table rows into a RecetaCabecera,
 * passes it to RecetasProduccionService.GuardarReceta, and reloads the recipe. Operations,
 * versions and saving each stop early while _idPT is still 0, that is, until a product has been
 * found.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Windows.Forms;
using DevExpress.XtraEditors;
using IxriZo.Articulos;
using IxriZo.Diagnostico;
using IxriZo.Inventario;
using IxriZo.Helpers;
using IxriZo.Ventas;

namespace IxriZo.Produccion;

public partial class FrmRecetasProduccion : XtraForm
{
    /// <summary>
    /// Caption shared by every message box this form shows.
    /// </summary>
    private const string Titulo = "Recetas / escandallos";

    private string _clavePT = "";
    private string _nombrePT = "";
    /// <summary>
    /// 0 until BuscarPT succeeds. Every guard tests _idPT &lt;= 0 to mean "no product chosen yet".
    /// </summary>
    private int _idPT;
    /// <summary>
    /// Recipe lines being edited. The grid binds to this table, so rows added or removed here show
    /// up in the grid directly.
    /// </summary>
    private readonly DataTable _dt = new();

    // Etapa de producción de cada componente (catálogo EtapasProduccion).
    private List<EtapasProduccionService.Etapa> _etapas = new();

    public FrmRecetasProduccion()
    {
        InitializeComponent();
        ConfigurarUi();
    }

    // ── Construcción de la interfaz ───────────────────────────────────────────

    private void ConfigurarUi()
    {
        // The column order must match the positional values passed to _dt.Rows.Add in AgregarFila;
        // reordering one without the other shifts the data into the wrong columns.
        _dt.Columns.Add("IdArticulo", typeof(int));
        _dt.Columns.Add("EsSub", typeof(bool));
        _dt.Columns.Add("IdRecetaSub", typeof(int));
        _dt.Columns.Add("Tipo", typeof(string));
        _dt.Columns.Add("Clave", typeof(string));
        _dt.Columns.Add("Nombre", typeof(string));
        _dt.Columns.Add("Cantidad", typeof(decimal));
        _dt.Columns.Add("MermaPct", typeof(decimal));
        _dt.Columns.Add("IdEtapa", typeof(int));

        // The "n4" numeric mask lets the user type the base yield with four decimal places.
        spnRend.Properties.Mask.EditMask = "n4";
        TemaTouch.AccionPrincipal(btnGuardar);

        UiReflujo.ScrollCuandoNoCabe(this, 200);
    }

    /// <summary>
    /// The stage catalogue is read before grid.DataSource is set, because setting it raises
    /// DataBindingComplete, and that handler builds the «Etapa» combo from _etapas.
    /// </summary>
    private void FrmRecetasProduccion_Load(object? sender, EventArgs e)
    {
        // La columna «Etapa» de la grilla lee el catálogo EtapasProduccion.
        try
        {
            var sonda = EtapasProduccionService.SondearTabla();
            // If the probe got a response but the table is not available, nothing is shown and
            // _etapas stays empty. An error is shown only when the database did not answer.
            if (sonda.Disponible)
                _etapas = EtapasProduccionService.Listar(true);
            else if (sonda.Estado == EstadoEsquema.SinRespuesta)
                ErroresUi.Mostrar(this, "FrmRecetasProduccion.Etapas",
                    "No se pudo consultar el catálogo de etapas de producción; la columna «Etapa» queda sin opciones.",
                    sonda.Error ?? new InvalidOperationException("La sonda de etapas no obtuvo respuesta de la base."));
        }
        catch (Exception ex)
        {
            ErroresUi.Mostrar(this, "FrmRecetasProduccion.Etapas",
                "No se pudo consultar el catálogo de etapas de producción; la columna «Etapa» queda sin opciones.", ex);
        }

        // Bound last, after _etapas is filled; see grid_DataBindingComplete.
        grid.DataSource = _dt;
    }

    private void btnBuscar_Click(object? sender, EventArgs e) => BuscarPT();
    private void btnSembrar_Click(object? sender, EventArgs e) => SembrarDesdeCompuesto();

    private void btnImportarTodas_Click(object? sender, EventArgs e)
    {
        using var dlg = new FrmImportarRecetasPT();
        dlg.ShowDialog(this);

        // Si la receta del producto que está en pantalla acaba de
        // importarse, la pantalla NO se queda con la versión vieja: se recarga
        // y se avisa cuál quedó visible (la importación crea una versión nueva).
        if (_idPT > 0 && dlg.Importados.Contains(_idPT))
        {
            CargarRecetaActiva();
            XtraMessageBox.Show(this,
                "La receta de este producto se acaba de importar: se cargó la versión nueva.",
                Titulo, MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
    }

    private void btnAgregar_Click(object? sender, EventArgs e) => AgregarInsumo();
    private void btnSub_Click(object? sender, EventArgs e) => AgregarSubReceta();
    private void btnQuitar_Click(object? sender, EventArgs e) => QuitarSeleccionado();
    private void btnOperaciones_Click(object? sender, EventArgs e) => AbrirOperaciones();
    private void btnVersiones_Click(object? sender, EventArgs e) => AbrirVersiones();
    private void btnGuardar_Click(object? sender, EventArgs e) => Guardar();
    private void btnCerrar_Click(object? sender, EventArgs e) => Close();

    private void txtPT_KeyDown(object? sender, KeyEventArgs e)
    {
        // Only the selector shortcut is handled; any other key passes through to the editor.
        if (!SelectorArticulos.EsAtajo(e)) return;
        // The selector offers composite articles only, and picking one searches immediately. The
        // key is suppressed even when the selector is cancelled.
        var sel = SelectorArticulos.Mostrar(this, txtPT.Text, SelectorArticulos.Ambito.SoloCompuestos);
        if (sel != null) { txtPT.Text = sel.Clave; BuscarPT(); }
        e.Handled = e.SuppressKeyPress = true;
    }

    private void txtInsumo_KeyDown(object? sender, KeyEventArgs e)
    {
        if (SelectorArticulos.EsAtajo(e))
        {
            // Here the selector covers all articles but only fills the text box. Adding is left to
            // the buttons or to Enter.
            var sel = SelectorArticulos.Mostrar(this, txtInsumo.Text, SelectorArticulos.Ambito.Todos);
            if (sel != null) txtInsumo.Text = sel.Clave;
            e.Handled = e.SuppressKeyPress = true;
            return;
        }
        // Enter always adds the text as a plain input article, never as a sub-recipe.
        if (e.KeyCode == Keys.Enter)
        {
            AgregarInsumo();
            e.Handled = true;
        }
    }

    // ── Ruta de operaciones y versiones ──

    private void AbrirOperaciones()
    {
        if (_idPT <= 0)
        {
            XtraMessageBox.Show(this, "Busque primero el producto terminado.", Titulo,
                MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        try
        {
            // The operation route hangs off a saved recipe id, so a product with no active recipe
            // in the database cannot open it, even if the grid has unsaved lines.
            var cab = RecetasProduccionService.ObtenerRecetaActiva(_idPT);
            if (cab == null)
            {
                XtraMessageBox.Show(this, "Guarde la receta antes de definir su ruta de operaciones.", Titulo,
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            using var dlg = new FrmOperacionesReceta(cab.IdReceta, _clavePT + " · " + _nombrePT);
            dlg.ShowDialog(this);
        }
        catch (Exception ex)
        {
            ErroresUi.Mostrar(this, "FrmRecetasProduccion.AbrirOperaciones",
                "No se pudo abrir la ruta de operaciones de la receta.", ex, $"IdArticuloPT={_idPT}");
        }
    }

    private void AbrirVersiones()
    {
        if (_idPT <= 0)
        {
            XtraMessageBox.Show(this, "Busque primero el producto terminado.", Titulo,
                MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        // Versions are opened by product id, so a saved recipe is not needed first.
        using var dlg = new FrmVersionesReceta(_idPT, _clavePT + " · " + _nombrePT);
        dlg.ShowDialog(this);
    }

    private void grid_DataBindingComplete(object? sender, DataGridViewBindingCompleteEventArgs e)
    {
        // These id columns drive saving and the duplicate checks, and stay hidden. Each column is
        // null-checked because the handler runs on every binding pass.
        foreach (var oculta in new[] { "IdArticulo", "EsSub", "IdRecetaSub" })
            if (grid.Columns[oculta] != null)
                grid.Columns[oculta].Visible = false;

        if (grid.Columns["Tipo"] != null)
        {
            grid.Columns["Tipo"].ReadOnly = true;
            grid.Columns["Tipo"].FillWeight = 60f;
        }
        if (grid.Columns["Clave"] != null) grid.Columns["Clave"].ReadOnly = true;
        if (grid.Columns["Nombre"] != null) grid.Columns["Nombre"].ReadOnly = true;
        if (grid.Columns["Cantidad"] != null)
            grid.Columns["Cantidad"].HeaderText = "Cantidad (por rendimiento)";
        if (grid.Columns["MermaPct"] != null)
            grid.Columns["MermaPct"].HeaderText = "% Merma";

        // La columna «Etapa» tiene que ser un combo de las etapas
        // del catálogo (si es una caja de texto, la captura se hace a ciegas).
        // La columna autogenerada se reemplaza por un combo ya configurado.
        if (grid.Columns["IdEtapa"] is { } columna && columna is not DataGridViewComboBoxColumn)
        {
            // The old index is kept so the combo takes the same position. Math.Min keeps Insert
            // within range after the Remove.
            var indice = columna.Index;
            grid.Columns.Remove(columna);

            var combo = new DataGridViewComboBoxColumn
            {
                Name             = "IdEtapa",
                DataPropertyName = "IdEtapa",
                HeaderText       = "Etapa",
                FillWeight       = 34f,
                DisplayMember    = "Texto",
                ValueMember      = "Id",
                FlatStyle        = FlatStyle.Flat,
                DisplayStyle     = DataGridViewComboBoxDisplayStyle.Nothing
            };

            // 0 = sin etapa. Debe corresponder a ValueMember; el valor guardado
            // 0 se toma como "sin etapa".
            var opciones = new List<object> { new { Id = 0, Texto = "(sin etapa)" } };
            // A stored IdEtapa that is not among these options makes the combo cell raise
            // DataError, which grid_DataError absorbs.
            opciones.AddRange(_etapas.Select(et => (object)new { Id = et.IdEtapa, Texto = et.Nombre }));
            combo.DataSource = opciones;

            grid.Columns.Insert(Math.Min(indice, grid.Columns.Count), combo);
        }
    }

    /// <summary>
    /// Setting ThrowException to false keeps grid data errors, such as an unknown stage id or a
    /// cell value that fails conversion, from being rethrown as exceptions.
    /// </summary>
    private void grid_DataError(object? sender, DataGridViewDataErrorEventArgs e) => e.ThrowException = false;

    // ── Lógica ────────────────────────────────────────────────────────────────

    private void BuscarPT()
    {
        try
        {
            // If no product is found, only the message appears, and the previous product and its
            // grid rows stay as they were.
            var pt = ProduccionService.BuscarPTPorClaveOCodigo(txtPT.Text);
            if (pt == null)
            {
                XtraMessageBox.Show(this,
                    "No se encontró un producto terminado (compuesto) con esa clave o código.",
                    Titulo, MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            _idPT = pt.IdArticulo; _clavePT = pt.Clave; _nombrePT = pt.Nombre;
            lblPT.Text = pt.Clave + " · " + pt.Nombre;
            lblPT.Appearance.ForeColor = TemaTouch.Acento;
            lblPT.Appearance.Options.UseForeColor = true;
            // Finding a product replaces the grid with that product's active recipe, so unsaved
            // edits are lost.
            CargarRecetaActiva();
        }
        catch (Exception ex)
        {
            ErroresUi.Mostrar(this, "FrmRecetasProduccion.BuscarPT",
                "No se pudo buscar el producto terminado ni su receta.", ex, "texto=" + txtPT.Text);
        }
    }

    private void CargarRecetaActiva()
    {
        // The table is cleared before the lookup. A product with no active recipe therefore gets
        // an empty grid, its own name as the recipe name, and a yield of 1.
        _dt.Rows.Clear();
        var cab = RecetasProduccionService.ObtenerRecetaActiva(_idPT);
        if (cab == null)
        {
            txtNombre.Text = _nombrePT;
            spnRend.Value = 1m;
            return;
        }
        txtNombre.Text = cab.Nombre;
        spnRend.Value = cab.RendimientoBase;
        foreach (var ln in cab.Lineas) AgregarFila(ln);
    }

    private void AgregarFila(RecetasProduccionService.RecetaLinea ln)
    {
        // Sub-recipe rows store 0 in IdArticulo, so AgregarInsumo's duplicate check on IdArticulo
        // never matches them. Example: a sub-recipe line gives (0, true, IdRecetaSub,
        // "Sub-receta", …).
        _dt.Rows.Add(ln.EsSubReceta ? 0 : ln.IdArticuloInsumo,
            ln.EsSubReceta, ln.IdRecetaSub,
            ln.EsSubReceta ? "Sub-receta" : "Insumo", ln.Clave, ln.Nombre,
            ln.Cantidad, ln.MermaPct, ln.IdEtapa);
    }

    private void AgregarSubReceta()
    {
        try
        {
            // The result goes straight into AgregarFila, so it carries its own Clave, Nombre,
            // Cantidad and other line fields.
            var sub = RecetasProduccionService.BuscarSubReceta(txtInsumo.Text);
            if (sub == null)
            {
                XtraMessageBox.Show(this,
                    "No se encontró un artículo con RECETA ACTIVA para esa clave o código (la sub-receta debe tener su propia receta).",
                    Titulo, MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            // Ciclo directo: no se puede meter la propia receta que se está editando.
            if (_idPT > 0 && RecetasProduccionService.ObtenerArticuloPTdeReceta(sub.IdRecetaSub) == _idPT)
            {
                XtraMessageBox.Show(this, "Una receta no puede contenerse a sí misma como sub-receta.", Titulo,
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            // Duplicates are matched by IdRecetaSub, and only among sub-recipe rows. EsSub is
            // checked for DBNull before conversion.
            foreach (DataRow r in _dt.Rows)
                if (r["EsSub"] != DBNull.Value && Convert.ToBoolean(r["EsSub"])
                    && Convert.ToInt32(r["IdRecetaSub"]) == sub.IdRecetaSub)
                {
                    XtraMessageBox.Show(this, "Esa sub-receta ya está en la receta.", Titulo,
                        MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }

            AgregarFila(sub);
            txtInsumo.Text = "";
            txtInsumo.Focus();
        }
        catch (Exception ex)
        {
            ErroresUi.Mostrar(this, "FrmRecetasProduccion.AgregarSubReceta",
                "No se pudo buscar la sub-receta.", ex, "texto=" + txtInsumo.Text);
        }
    }

    private void SembrarDesdeCompuesto()
    {
        try
        {
            // With no product chosen yet, the text in txtPT is searched first. If that search
            // fails, seeding is abandoned.
            if (_idPT <= 0)
            {
                BuscarPT();
                if (_idPT <= 0) return;
            }
            var cab = RecetasProduccionService.SembrarDesdeCompuesto(_idPT, _clavePT, _nombrePT);
            // When there are no components, the grid keeps its current content.
            if (cab.Lineas.Count == 0)
            {
                XtraMessageBox.Show(this, "El producto terminado no tiene componentes en ArticulosCompuestos.",
                    Titulo, MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            // Seeding only fills the screen. Nothing is stored until Guardar runs.
            _dt.Rows.Clear();
            txtNombre.Text = cab.Nombre;
            spnRend.Value = cab.RendimientoBase;
            foreach (var ln in cab.Lineas) AgregarFila(ln);
        }
        catch (Exception ex)
        {
            ErroresUi.Mostrar(this, "FrmRecetasProduccion.SembrarDesdeCompuesto",
                "No se pudo armar la receta a partir de los componentes del compuesto.", ex,
                $"IdArticuloPT={_idPT}");
        }
    }

    private void AgregarInsumo()
    {
        try
        {
            var linea = RecetasProduccionService.BuscarArticulo(txtInsumo.Text);
            if (linea == null)
            {
                XtraMessageBox.Show(this, "No se encontró un artículo con esa clave o código.", Titulo,
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            // Duplicates are matched by article id. Sub-recipe rows hold 0 there and so do not
            // collide.
            foreach (DataRow r in _dt.Rows)
                if (Convert.ToInt32(r["IdArticulo"]) == linea.IdArticuloInsumo)
                {
                    XtraMessageBox.Show(this, "Ese insumo ya está en la receta.", Titulo,
                        MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }
            AgregarFila(linea);
            txtInsumo.Text = "";
            txtInsumo.Focus();
        }
        catch (Exception ex)
        {
            ErroresUi.Mostrar(this, "FrmRecetasProduccion.AgregarInsumo",
                "No se pudo buscar el insumo.", ex, "texto=" + txtInsumo.Text);
        }
    }

    private void QuitarSeleccionado()
    {
        // Nothing happens when no row is current. Removal affects only _dt until the next save.
        if (grid.CurrentRow?.DataBoundItem is DataRowView drv)
            _dt.Rows.Remove(drv.Row);
    }

    private void Guardar()
    {
        // Commits the cell being edited so that a value typed but not yet left is in _dt before
        // the rows are read.
        grid.EndEdit();
        if (_idPT <= 0)
        {
            XtraMessageBox.Show(this, "Busque primero el producto terminado.", Titulo,
                MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        if (_dt.Rows.Count == 0)
        {
            XtraMessageBox.Show(this, "La receta debe tener al menos un insumo o una sub-receta. Agréguelos y vuelva a guardar.",
                Titulo, MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        try
        {
            var cab = new RecetasProduccionService.RecetaCabecera
            {
                IdArticuloPT = _idPT,
                ClavePT = _clavePT,
                NombrePT = _nombrePT,
                Nombre = string.IsNullOrWhiteSpace(txtNombre.Text) ? _nombrePT : txtNombre.Text.Trim(),
                RendimientoBase = spnRend.Value,
                Activa = true
            };
            var existente = RecetasProduccionService.ObtenerRecetaActiva(_idPT);
            // When an active recipe exists, its IdReceta is carried onto the header. With none,
            // IdReceta keeps its default value.
            if (existente != null) cab.IdReceta = existente.IdReceta;

            // Empty cells turn into zeros. Example: a row with Cantidad 2.5 and empty MermaPct and
            // IdEtapa saves as 2.5, 0 and 0, where stage 0 means "sin etapa". For each row, the id
            // that does not apply to its kind is sent as 0.
            foreach (DataRow r in _dt.Rows)
            {
                var esSub = r["EsSub"] != DBNull.Value && Convert.ToBoolean(r["EsSub"]);
                cab.Lineas.Add(new RecetasProduccionService.RecetaLinea
                {
                    EsSubReceta = esSub,
                    IdArticuloInsumo = esSub ? 0 : Convert.ToInt32(r["IdArticulo"]),
                    IdRecetaSub = esSub ? Convert.ToInt32(r["IdRecetaSub"]) : 0,
                    Cantidad = r["Cantidad"] == DBNull.Value ? 0m : Convert.ToDecimal(r["Cantidad"]),
                    MermaPct = r["MermaPct"] == DBNull.Value ? 0m : Convert.ToDecimal(r["MermaPct"]),
                    IdEtapa  = r["IdEtapa"]  == DBNull.Value ? 0  : Convert.ToInt32(r["IdEtapa"])
                });
            }

            // The service's message is shown as information. The reload then replaces the grid
            // with what is now the active recipe.
            var res = RecetasProduccionService.GuardarReceta(cab);
            XtraMessageBox.Show(this, res.Mensaje, Titulo, MessageBoxButtons.OK, MessageBoxIcon.Information);
            CargarRecetaActiva();
        }
        catch (Exception ex)
        {
            ErroresUi.Mostrar(this, "FrmRecetasProduccion.Guardar",
                "No se pudo guardar la receta.", ex, $"IdArticuloPT={_idPT}");
        }
    }
}
