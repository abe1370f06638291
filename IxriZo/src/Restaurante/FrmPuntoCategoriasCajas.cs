/*
 * Edits, per print category, which print points it goes to from each cash register, with one grid
 * column for "all registers" and one per register. Cargar reads the configuration and catalogs,
 * builds a DataTable with one row per category and comma-separated point ids in each cell, and
 * keeps the loaded rules in _original. Every edit runs Recalcular, which works out where each
 * category would print and shows that in grey in empty cells. On save, Cambios compares the grid
 * with _original and writes only the differences, grouped by point, in a single transaction.
 */
using System.Data;
using System.Globalization;
using DevExpress.Utils;
using DevExpress.XtraEditors;
using DevExpress.XtraEditors.Controls;
using DevExpress.XtraEditors.Repository;
using DevExpress.XtraGrid.Columns;
using DevExpress.XtraGrid.Views.Base;
using DevExpress.XtraGrid.Views.Grid;
using IxriZo.Cajas;
using IxriZo.Core.Restaurante;
using IxriZo.Helpers;

namespace IxriZo.Restaurante;

/// <summary>
/// Una categoría puede salir por puntos distintos en <b>cada</b> caja.
///
/// <para>Cada columna es una caja y <b>manda sobre ella</b> desde esa caja (no se suman);
/// la columna «Todas las cajas» se mira cuando una caja no tiene regla propia; y una celda
/// que queda vacía <b>se calcula</b> (se muestra en gris).</para>
///
/// <para>Se guarda con <c>RuteoImpresionRepo.GuardarCambios</c>, un punto a la vez, en una
/// sola transacción.</para>
/// </summary>
public sealed class FrmPuntoCategoriasCajas : XtraForm
{
    /// <summary>
    /// Column names: the general column is "C_T" and each register column is "C_" plus its id.
    /// Campo always formats an integer, so a register column can never be named "C_T".
    /// </summary>
    private const string ColTodas = "C_T";
    private const string PrefijoCaja = "C_";

    // ----- Datos del formulario -----
    /// <summary>Una fila por categoría; una columna por caja (más la de todas las cajas).</summary>
    private readonly DataTable _dt = new DataTable();
    /// <summary>
    /// One editor shared by every point column. Each item's value is a point id in invariant text,
    /// so a cell holds something like "2, 5", which Puntos parses back.
    /// </summary>
    private readonly RepositoryItemCheckedComboBoxEdit _repPuntos = new RepositoryItemCheckedComboBoxEdit();
    /// <summary>
    /// Stays as the empty configuration until Cargar reads the database, and is left as it was if
    /// that read fails.
    /// </summary>
    private ConfigRuteo _config = ConfigRuteo.Vacia;
    /// <summary>
    /// Empty when the database has no register column, so no register columns are built.
    /// </summary>
    private IReadOnlyList<CajaDelCatalogo> _cajas = [];

    /// <summary>Nombre de la columna → caja que representa (<c>null</c> para «Todas»).</summary>
    private readonly Dictionary<string, int?> _cajaDeColumna = [];

    /// <summary>Reglas que VIAJARON al abrir, por (categoría, caja): así se detecta <i>qué</i>
    /// cambió y no solamente que algo cambió (solo se envían los cambios).</summary>
    private readonly Dictionary<(int Cat, int? Caja), SortedSet<int>> _original = [];

    /// <summary>Categorías que se mostraron: las reglas de las demás se conservan tal cual.</summary>
    private readonly HashSet<int> _enPantalla = [];

    /// <summary>Estado VISIBLE, recalculado por las <b>mismas</b> funciones que después usa
    /// la impresora: categoría → caja → destino.</summary>
    private Dictionary<(int Cat, int? Caja), DestinoImpresion> _salida = [];

    /// <summary>
    /// ConfigurarUi must run after InitializeComponent because it styles and fills controls that
    /// are created there.
    /// </summary>
    public FrmPuntoCategoriasCajas()
    {
        InitializeComponent();
        ConfigurarUi();
    }

    private void ConfigurarUi()
    {
        Diseno.Rotulo(lblTitulo, Diseno.Tipo.Titulo2);
        Diseno.Rotulo(lblExplica, Diseno.Tipo.Cuerpo, Diseno.Paleta.TextoSecundario);
        Diseno.Rotulo(lblResumen, Diseno.Tipo.Nota, Diseno.Paleta.TextoSecundario);
        Diseno.Boton(btnGuardar, EstiloBoton.Relleno, Diseno.Paleta.Verde);
        Diseno.Boton(btnCancelar, EstiloBoton.Neutro);
        Diseno.Boton(btnCopiar, EstiloBoton.Neutro);

        lblExplica.Text = "Cada renglón es una categoría y cada columna " +
                          "una caja. «Todas las cajas» vale para cualquier caja que no tenga lo suyo; la columna " +
                          "de una caja MANDA sobre ella desde esa caja (no se suman). Una celda vacía dice, en " +
                          "gris, a dónde sale hoy. Se puede marcar más de un punto por celda.";

        // The separator is a comma, matching Puntos, which splits on ',' and trims the spaces that
        // Texto adds.
        _repPuntos.SeparatorChar = ',';
        _repPuntos.NullText = string.Empty;
        _repPuntos.SelectAllItemVisible = false;
        _repPuntos.ShowButtons = true;
        // Posts the checked list to the cell on every tick, so CellValueChanged, and with it
        // Recalcular, runs while the dropdown is still open.
        _repPuntos.EditValueChanged += (_, _) => viewCategorias.PostEditor();
        gridCategorias.RepositoryItems.Add(_repPuntos);
    }

    // ------------------------------------------------------------------ carga y armado

    private void FrmPuntoCategoriasCajas_Load(object? sender, EventArgs e) => Cargar();

    /// <summary>
    /// Reads the configuration, the register catalog and the categories over one connection. If
    /// that read fails, Save and Copy are disabled and the grid is not rebuilt.
    /// </summary>
    private void Cargar()
    {
        List<CategoriaRuteo> categorias;
        try
        {
            using var cn = SqlConnectionFactory.OpenNew(quien: nameof(Cargar));
            _config = RuteoImpresionRepo.Cargar(cn);
            // The register catalog is only listed when rules can carry a register. Otherwise
            // _cajas stays empty.
            _cajas = _config.HayColumnaCaja
                ? CatalogoCajas.Listar(cn, null, false, out _)
                : Array.Empty<CajaDelCatalogo>();
            categorias = RuteoImpresionRepo.Categorias(cn);
        }
        catch (Exception ex)
        {
            XtraMessageBox.Show(this, "No se pudo leer la configuración de impresión:\n" + ex.Message,
                Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
            btnGuardar.Enabled = btnCopiar.Enabled = false;
            return;
        }

        // With no points there is nothing to choose, so the form stops before building the grid
        // and leaves Save disabled.
        if (_config.NombresPunto.Count == 0)
        {
            lblExplica.Text = "No hay puntos de impresión dados de alta: primero cree las estaciones " +
                              "(Cocina, Barra…) en la pantalla anterior con «Nuevo».";
            btnGuardar.Enabled = btnCopiar.Enabled = false;
            return;
        }

        // Without the register column the form goes on with only the general column. Copying
        // between registers is disabled.
        if (!_config.HayColumnaCaja)
        {
            lblExplica.Text = "Esta base todavía no puede guardar reglas POR CAJA (le falta la columna " +
                              "PuntosImpresionCategorias.IdCaja de la migración V390): aquí solo se ve y se cambia " +
                              "la regla de todas las cajas. Actualícela desde Administración → " +
                              "Verificar/Reparar tablas.";
            btnCopiar.Enabled = false;
        }

        // The order matters: the editor items first, then the table and its grid columns.
        // ConfigurarColumnas needs the columns that PopulateColumns creates, and Recalcular needs
        // both _dt and _cajaDeColumna.
        LlenarPuntos();
        ArmarTabla(categorias);
        ConfigurarColumnas();
        Recalcular();
    }

    /// <summary>
    /// Active points come first, then the others, each group sorted by name ignoring case. For
    /// example, {1:"Cocina" active, 2:"Barra" inactive, 3:"" active} lists "Punto 3", then
    /// "Cocina", then "Barra (desactivado)", because the empty name sorts first.
    /// </summary>
    private void LlenarPuntos()
    {
        _repPuntos.Items.Clear();
        foreach (var kv in _config.NombresPunto
            .OrderBy(kv => _config.PuntosActivos.Contains(kv.Key) ? 0 : 1) // desactivados al final
            .ThenBy(kv => kv.Value, StringComparer.CurrentCultureIgnoreCase))
        {
            var nombre = kv.Value.Length > 0 ? kv.Value : "Punto " + kv.Key;
            _repPuntos.Items.Add(new CheckedListBoxItem(kv.Key.ToString(CultureInfo.InvariantCulture),
                _config.PuntosActivos.Contains(kv.Key) ? nombre : nombre + " (desactivado)"));
        }
    }

    /// <summary>Columnas que representan una CAJA: las activas del catálogo y las que aparecen en
    /// alguna regla. Una regla de una caja que ya no existe se muestra igual: si no,
    /// quedaría invisible y se borraría al guardar.</summary>
    private List<(int IdCaja, string Nombre, string Tooltip)> CajasDeColumna()
    {
        // Takes registers named by any rule, including rules marked inactive.
        var porReglas = new HashSet<int>(_config.Reglas.Where(r => r.IdCaja.HasValue).Select(r => r.IdCaja!.Value));
        var lista = new List<(int IdCaja, string Nombre, string Tooltip)>();
        foreach (var c in _cajas)
        {
            // Keeps catalog order. Inactive registers appear only when some rule uses them.
            if (c.Activa || porReglas.Contains(c.IdCaja))
                lista.Add((c.IdCaja, c.Activa ? c.Nombre : c.Nombre + " (inactiva)", c.ToString()));
        }
        // Ids found in rules but not in the catalog are appended in ascending order. For example,
        // rules on registers 9 and 4, neither in the catalog, give "Caja 4 …" and then "Caja 9 …".
        foreach (var id in porReglas.Where(id => _cajas.All(c => c.IdCaja != id)).OrderBy(id => id))
            lista.Add((id, "Caja " + id + " (no está en el catálogo)", "Caja " + id));
        return lista;
    }

    /// <summary>
    /// For example, 7 becomes "C_7".
    /// </summary>
    private static string Campo(int idCaja) => PrefijoCaja + idCaja.ToString(CultureInfo.InvariantCulture);

    /// <summary>
    /// Rebuilds the table, columns and rows from scratch. It is called again after a copy, so every
    /// collection it fills is cleared first.
    /// </summary>
    private void ArmarTabla(List<CategoriaRuteo> categorias)
    {
        // Se corta el enlace antes de rearmar, para no disparar el re-cálculo por columna.
        gridCategorias.DataSource = null;
        _dt.Rows.Clear();
        _dt.Columns.Clear();

        // --- Columnas:
        _dt.Columns.Add("IdCategoria", typeof(int));
        _dt.Columns.Add("Categoria", typeof(string));
        _dt.Columns.Add(ColTodas, typeof(string));

        _cajaDeColumna.Clear();
        // The general column maps to a null register, the same null that rules use for "all
        // registers".
        _cajaDeColumna[ColTodas] = null;
        var cajas = _config.HayColumnaCaja ? CajasDeColumna() : new();
        foreach (var c in cajas)
        {
            _dt.Columns.Add(Campo(c.IdCaja), typeof(string));
            _cajaDeColumna[Campo(c.IdCaja)] = c.IdCaja;
        }

        // --- Estado original, por (categoría, caja):
        _original.Clear();
        // Only active rules with a positive point id count as the original state. Several rules on
        // the same (category, register) merge into one sorted set, and duplicate points collapse.
        foreach (var r in _config.Reglas)
        {
            if (!r.Activo || r.IdPuntoImpresion <= 0) continue;
            if (!_original.TryGetValue((r.IdCategoria, r.IdCaja), out var set))
                _original[(r.IdCategoria, r.IdCaja)] = set = [];
            set.Add(r.IdPuntoImpresion);
        }

        // --- Una fila por categoría, con sus reglas de AHORA:
        _enPantalla.Clear();
        _dt.BeginLoadData();
        foreach (var c in categorias)
        {
            // A category id that repeats keeps only its first row.
            if (!_enPantalla.Add(c.IdCategoria)) continue;
            var fila = _dt.NewRow();
            fila["IdCategoria"] = c.IdCategoria;
            fila["Categoria"] = c.Activa ? c.Nombre : c.Nombre + " (inactiva)";
            foreach (var (campo, caja) in _cajaDeColumna)
                fila[campo] = _original.TryGetValue((c.IdCategoria, caja), out var p) ? Texto(p) : string.Empty;
            _dt.Rows.Add(fila);
        }
        _dt.EndLoadData();
        // Change detection does not use DataRow state; it compares against _original.
        _dt.AcceptChanges();
        // The source is rebound only after the rows are loaded. PopulateColumns creates the grid
        // columns that captions and editors are then set on.
        gridCategorias.DataSource = _dt;
        viewCategorias.PopulateColumns();

        // Títulos y ayudas de las columnas de caja.
        foreach (var (idCaja, nombre, tooltip) in cajas)
        {
            // A column may not exist in the view, so it is skipped rather than dereferenced.
            var gc = viewCategorias.Columns[Campo(idCaja)];
            if (gc is null) continue;
            gc.Caption = nombre;
            gc.ToolTip = "Los puntos en que se imprime la categoría pedida DESDE " + tooltip + ". Vacía = como en todas las cajas.";
        }
    }

    /// <summary>
    /// The id stays hidden. The category name is read-only and pinned to the left, and only the
    /// point columns are editable.
    /// </summary>
    private void ConfigurarColumnas()
    {
        // La llave queda oculta.
        var colId = viewCategorias.Columns["IdCategoria"];
        if (colId is not null) colId.Visible = false;

        var colCat = viewCategorias.Columns["Categoria"];
        if (colCat is not null)
        {
            colCat.Caption = "Categoría";
            colCat.Width = 200;
            colCat.OptionsColumn.AllowEdit = false;
            colCat.Fixed = FixedStyle.Left;
        }

        foreach (GridColumn col in viewCategorias.Columns)
        {
            // Only the general and register columns, which are the keys of _cajaDeColumna, get the
            // point editor. IdCategoria and Categoria are left alone.
            if (!_cajaDeColumna.ContainsKey(col.FieldName)) continue;
            col.ColumnEdit = _repPuntos;
            col.Width = 180;
            if (col.FieldName == ColTodas)
            {
                col.Caption = "Todas las cajas";
                col.ToolTip = "Los puntos en que se imprime la categoría desde CUALQUIER caja que no tenga los suyos.";
            }
        }
    }

    // ------------------------------------------------------------------ resolución (la MISMA que la impresora)

    private static string Texto(IEnumerable<int> puntos) =>
        string.Join(", ", puntos.OrderBy(p => p).Select(p => p.ToString(CultureInfo.InvariantCulture)));

    /// <summary>Lee una celda: puntos separados por coma (tolera espacios).</summary>
    private static SortedSet<int> Puntos(object? valor)
    {
        var set = new SortedSet<int>();
        // Null or DBNull gives an empty set. Tokens that are not integers, or that are zero or
        // less, are dropped, so "3, x, 0, 3" gives {3}.
        if (valor is null || valor is DBNull) return set;
        foreach (var p in valor.ToString()!.Split(','))
            if (int.TryParse(p.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var n) && n > 0)
                set.Add(n);
        return set;
    }

    /// <summary>Todas las reglas tal como están en ESTE MOMENTO (lo de las filas que no se
    /// mostraron, más las celdas de la grilla), para poder <b>simular</b> la impresora.</summary>
    private List<ReglaRuteo> ReglasActuales()
    {
        // Las de filas que no se mostraron se conservan tal cual, igual que al guardar.
        var reglas = _config.Reglas.Where(r => !_enPantalla.Contains(r.IdCategoria)).ToList();
        // Every point in every visible cell becomes an active rule, with a null register for the
        // general column. Rules of categories not shown are carried over unchanged, inactive ones
        // included.
        foreach (DataRow fila in _dt.Rows)
        {
            var cat = Convert.ToInt32(fila["IdCategoria"]);
            foreach (var (campo, caja) in _cajaDeColumna)
                foreach (var p in Puntos(fila[campo]))
                    reglas.Add(new ReglaRuteo(p, cat, caja, true));
        }
        return reglas;
    }

    /// <summary>Vuelve a preguntarle a la misma función que usa la impresora, PARA CADA CAJA,
    /// adónde sale cada categoría: lo que se ve es lo que pasa. Así no hay dos criterios.</summary>
    private void Recalcular()
    {
        // For each row and for each column's register (null included), stores the destination
        // computed from the current rules and the set of active points. _salida is replaced whole,
        // then the grid is repainted so the grey text and colors follow.
        var reglas = ReglasActuales();
        var salida = new Dictionary<(int, int?), DestinoImpresion>();
        foreach (DataRow fila in _dt.Rows)
        {
            var cat = Convert.ToInt32(fila["IdCategoria"]);
            foreach (var caja in _cajaDeColumna.Values)
                salida[(cat, caja)] = RuteoImpresion.Destinos(cat, null, caja, reglas, _config.PuntosActivos);
        }
        _salida = salida;

        viewCategorias.Invalidate();
        PintarResumen();
    }

    /// <summary>Destino calculado de una celda (categoría de la fila, en esa caja).</summary>
    private DestinoImpresion? SalidaDe(int rowHandleOrListIndex, bool esListIndex, int? caja)
    {
        // The display-text event gives a list-source index and the style event gives a row handle.
        // These differ once the grid is sorted or filtered, so each is read through its own
        // lookup. The result is null when there is no id or no entry.
        var v = esListIndex
            ? viewCategorias.GetListSourceRowCellValue(rowHandleOrListIndex, "IdCategoria")
            : viewCategorias.GetRowCellValue(rowHandleOrListIndex, "IdCategoria");
        if (v is null || v is DBNull) return null;
        return _salida.TryGetValue((Convert.ToInt32(v), caja), out var d) ? d : null;
    }

    /// <summary>Sin columnas de caja solo queda «Todas las cajas»: esa columna es la que manda.</summary>
    private bool SoloHayGeneral => _cajaDeColumna.Count == 1;

    /// <summary>Texto en GRIS de lo que saldría. Las celdas que <b>sí tienen</b>
    /// regla NO pasan por aquí: el propio campo lo muestra normal.</summary>
    private void viewCategorias_CustomColumnDisplayText(object? sender, CustomColumnDisplayTextEventArgs e)
    {
        // Only point columns are handled. A cell with its own points keeps its raw text.
        if (e.Column is null || !_cajaDeColumna.TryGetValue(e.Column.FieldName, out var caja)) return;
        // Negative indexes are not data rows.
        if (e.ListSourceRowIndex < 0 || Puntos(e.Value).Count > 0) return;

        // Celda vacía de TODAS las cajas: sin regla.
        if (caja is null && !SoloHayGeneral)
        {
            // An empty general column has nothing to fall back on while register columns exist.
            e.DisplayText = "— sin regla para todas —";
            return;
        }

        // Register columns, and the general column when it is the only one, show the resolved
        // points by name. Otherwise they show "— ninguna estación —".
        var d = SalidaDe(e.ListSourceRowIndex, esListIndex: true, caja);
        e.DisplayText = d is { Resuelto: true } destino
            ? "→ " + string.Join(", ", destino.Puntos.Select(NombrePunto)) + " (como en todas)"
            : "— ninguna estación —";
    }

    /// <summary>
    /// Own points turn red when any of them is not an active point. Empty cells are grey, except
    /// for a register cell whose computed destination is unresolved, which is red.
    /// </summary>
    private void viewCategorias_RowCellStyle(object? sender, RowCellStyleEventArgs e)
    {
        if (e.Column is null || !_cajaDeColumna.TryGetValue(e.Column.FieldName, out var caja)) return;
        var puntos = Puntos(viewCategorias.GetRowCellValue(e.RowHandle, e.Column));
        if (puntos.Count > 0)
        {
            if (puntos.Any(p => !_config.PuntosActivos.Contains(p)))
                e.Appearance.ForeColor = Diseno.Paleta.Rojo;
            return;
        }
        // Valor CALCULADO (celda vacía): gris.
        if (caja is null && !SoloHayGeneral)
        {
            e.Appearance.ForeColor = Diseno.Paleta.TextoTerciario;
            return;
        }
        var d = SalidaDe(e.RowHandle, esListIndex: false, caja);
        e.Appearance.ForeColor = d is { Resuelto: true } ? Diseno.Paleta.TextoTerciario : Diseno.Paleta.Rojo;
    }

    /// <summary>
    /// Any edit recomputes every category and register.
    /// </summary>
    private void viewCategorias_CellValueChanged(object? sender, CellValueChangedEventArgs e) => Recalcular();

    // ------------------------------------------------------------------ foco en lo configurado

    private void chkSoloPropias_CheckedChanged(object? sender, EventArgs e)
    {
        // Unchecking clears the filter and shows every row again.
        if (!chkSoloPropias.Checked)
        {
            _dt.DefaultView.RowFilter = string.Empty;
            return;
        }
        // Solo cuentan las columnas de caja: lo que tiene destino PROPIO en alguna.
        var ids = _dt.Rows.Cast<DataRow>()
            .Where(f => _cajaDeColumna.Where(kv => kv.Value.HasValue).Any(kv => Puntos(f[kv.Key]).Count > 0))
            .Select(f => Convert.ToInt32(f["IdCategoria"]).ToString(CultureInfo.InvariantCulture))
            .ToList();
        // An empty id list would make "IN ()" invalid, so an id that matches nothing is used
        // instead. Ids 4 and 9 give "IdCategoria IN (4,9)". The list is taken from the cells at
        // the moment of checking and is not refreshed by later edits.
        _dt.DefaultView.RowFilter = ids.Count == 0 ? "IdCategoria = -1" : "IdCategoria IN (" + string.Join(",", ids) + ")";
    }

    // ------------------------------------------------------------------ qué cambió, y el guardado

    /// <summary>Cambios de la grilla, agrupados <b>por punto</b>: qué (categoría, caja) se le
    /// pone y cuál se le saca.</summary>
    private Dictionary<int, (List<(int Cat, int? Caja)> Poner, List<(int Cat, int? Caja)> Sacar)> Cambios()
    {
        // Compares each cell with its original set. For example, a cell that was {2, 5} and is now
        // {5, 7} adds (category, register) to point 7's Poner list and to point 2's Sacar list.
        var porPunto = new Dictionary<int, (List<(int, int?)> Poner, List<(int, int?)> Sacar)>();

        foreach (DataRow fila in _dt.Rows)
        {
            var cat = Convert.ToInt32(fila["IdCategoria"]);
            foreach (var (campo, caja) in _cajaDeColumna)
            {
                var ahora = Puntos(fila[campo]);
                // A pair with no original rule compares against an empty set, so all its points
                // are additions.
                var antes = _original.TryGetValue((cat, caja), out var o) ? o : [];

                foreach (var p in ahora.Where(p => !antes.Contains(p)))
                    Fila(p).Poner.Add((cat, caja));
                foreach (var p in antes.Where(p => !ahora.Contains(p)))
                    Fila(p).Sacar.Add((cat, caja));
            }
        }

        (List<(int, int?)> Poner, List<(int, int?)> Sacar) Fila(int p)
        {
            // Creates a point's pair of lists the first time that point is touched.
            if (!porPunto.TryGetValue(p, out var f))
                porPunto[p] = f = ([], []);
            return f;
        }

        return porPunto;
    }

    /// <summary>
    /// Counts each single addition or removal of a (point, category, register).
    /// </summary>
    private int ContarCambios() => Cambios().Values.Sum(v => v.Poner.Count + v.Sacar.Count);

    /// <summary>
    /// Describes only the visible categories. "Vacías" counts categories left unresolved from a
    /// register column that belongs to an active catalog register, or from the general column when
    /// it is the only column. Inactive and off-catalog registers do not count.
    /// </summary>
    private void PintarResumen()
    {
        // Solo se habla de lo que se ve: las reglas de filas que no están en pantalla no cuentan.
        var reglas = ReglasActuales().Where(r => _enPantalla.Contains(r.IdCategoria)).ToList();
        // A category with several general points counts once. Own rules count once per (category,
        // register).
        int generales = reglas.Where(r => r.IdCaja is null).Select(r => r.IdCategoria).Distinct().Count();
        int propias = reglas.Where(r => r.IdCaja is not null).Select(r => (r.IdCategoria, r.IdCaja)).Distinct().Count();

        // Categorías que desde alguna caja activa (o desde todas, si no hay columnas de caja)
        // no llegan a ninguna estación.
        int vacias = _salida
            .Where(kv => (kv.Key.Caja.HasValue || SoloHayGeneral) && !kv.Value.Resuelto &&
                         (kv.Key.Caja is null || _cajas.Any(c => c.IdCaja == kv.Key.Caja && c.Activa)))
            .Select(kv => kv.Key.Cat).Distinct().Count();

        var partes = new List<string>
        {
            generales == 1 ? "1 categoría con destino para todas las cajas"
                           : generales + " categorías con destino para todas las cajas"
        };
        if (_config.HayColumnaCaja)
            partes.Add(propias == 1
                ? "1 categoría con destino propio en una caja"
                : propias + " destinos propios de alguna caja");
        if (vacias > 0)
            partes.Add(vacias == 1
                ? "1 categoría NO llega a ninguna estación desde alguna caja (en rojo)"
                : vacias + " categorías NO llegan a ninguna estación desde alguna caja (en rojo)");
        // Counts each rule whose point is not active, including points with no name.
        int muertas = reglas.Count(r => !_config.PuntosActivos.Contains(r.IdPuntoImpresion));
        if (muertas > 0)
            partes.Add(muertas == 1
                ? "1 regla apunta a un punto DESACTIVADO (no imprime)"
                : muertas + " reglas apuntan a un punto DESACTIVADO (no imprimen)");
        // Pending changes come from the same diff that Save writes.
        int cambios = ContarCambios();
        if (cambios > 0)
            partes.Add(cambios == 1 ? "1 cambio sin guardar" : cambios + " cambios sin guardar");

        // For example: "3 categorías con destino para todas las cajas · 1 cambio sin guardar."
        lblResumen.Text = string.Join(" · ", partes) + ".";
    }

    /// <summary>
    /// Falls back to "Punto id" when the name is missing or empty.
    /// </summary>
    private string NombrePunto(int id) => _config.NombresPunto.TryGetValue(id, out var n) && n.Length > 0 ? n : "Punto " + id;

    /// <summary>
    /// Uses the catalog name, without the "(inactiva)" suffix the column caption may carry.
    /// </summary>
    private string NombreCaja(int id) => _cajas.FirstOrDefault(c => c.IdCaja == id)?.Nombre ?? "Caja " + id;

    /// <summary>
    /// Reads the grid's display name, so an inactive category keeps its "(inactiva)" suffix.
    /// </summary>
    private string NombreCategoria(int id) =>
        _dt.Rows.Cast<DataRow>().FirstOrDefault(r => Convert.ToInt32(r["IdCategoria"]) == id)?["Categoria"]?.ToString()
        ?? "Categoría " + id;

    /// <summary>
    /// Closing the editor and updating the current row commit any cell that is still being edited
    /// before the diff. With no changes the form closes as OK without touching the database.
    /// </summary>
    private void btnGuardar_Click(object? sender, EventArgs e)
    {
        viewCategorias.CloseEditor();
        viewCategorias.UpdateCurrentRow();

        var cambios = Cambios();
        if (cambios.Count == 0) { DialogResult = DialogResult.OK; return; }

        // Se revisa desde todas las cajas y desde cada caja activa.
        var columnas = new List<int?> { null };
        // Checks the general case plus each active catalog register. Inactive and off-catalog
        // registers are not checked.
        columnas.AddRange(_cajas.Where(c => c.Activa).Select(c => (int?)c.IdCaja));

        // Solo las categorías que cambiaron, por nombre.
        var sin = RuteoImpresion.QuedanSinEstacion(
                cambios.Values.SelectMany(v => v.Poner.Concat(v.Sacar)).Select(x => x.Cat).Distinct()
                    .OrderBy(NombreCategoria, StringComparer.CurrentCultureIgnoreCase),
                columnas, _config.Reglas, ReglasActuales(), _config.PuntosActivos)
            .GroupBy(h => h.Item1)
            .Select(g => NombreCategoria(g.Key) + " (desde " +
                         string.Join(", ", g.Select(h => h.Item2 is int c ? NombreCaja(c) : "todas las cajas")) + ")")
            .ToList();

        // At most 15 categories are listed. With 18 the message shows 15 lines and "… y 3 más".
        var avisos = new List<string>();
        if (sin.Count > 0)
            avisos.Add("Se quedan SIN estación y nadie las va a preparar:\n  · " +
                       string.Join("\n  · ", sin.Take(15)) +
                       (sin.Count > 15 ? "\n  · … y " + (sin.Count - 15) + " más" : string.Empty));

        // Only additions to inactive points are counted. Removals from them are not.
        int muertas = cambios.Where(kv => !_config.PuntosActivos.Contains(kv.Key)).Sum(kv => kv.Value.Poner.Count);
        if (muertas > 0)
            avisos.Add(muertas == 1
                ? "1 regla nueva apunta a un punto DESACTIVADO: no imprime hasta que el punto se reactive."
                : muertas + " reglas nuevas apuntan a un punto DESACTIVADO: no imprimen hasta que el punto se reactive.");

        // The default button is No, and any answer other than Yes returns with the grid untouched.
        if (avisos.Count > 0 && XtraMessageBox.Show(this,
                string.Join("\n\n", avisos) + "\n\n¿Guardar de todos modos?",
                Text, MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) != DialogResult.Yes)
            return;

        // All points are written in ascending id order inside one transaction. If any write
        // throws, Commit is never reached and disposing the transaction rolls it back, which is
        // why the message says nothing was saved.
        try
        {
            using var cn = SqlConnectionFactory.OpenNew(quien: nameof(btnGuardar_Click));
            using var tx = cn.BeginTransaction();
            foreach (var (idPunto, (poner, sacar)) in cambios.OrderBy(kv => kv.Key))
                RuteoImpresionRepo.GuardarCambios(cn, tx, idPunto, poner, sacar);
            tx.Commit();
        }
        catch (Exception ex)
        {
            XtraMessageBox.Show(this, "No se guardó nada:\n" + ex.Message, Text,
                MessageBoxButtons.OK, MessageBoxIcon.Error);
            return;
        }

        // The cache is cleared only after a successful commit. The OK result then closes the
        // dialog.
        RuteoImpresionRepo.InvalidarCache();
        DialogResult = DialogResult.OK;
    }

    /// <summary>Copia las reglas guardadas de una caja a otra; antes hay que guardar o cancelar
    /// lo que esté pendiente en esta pantalla.</summary>
    private void btnCopiar_Click(object? sender, EventArgs e)
    {
        // The copy works from stored rules, so pending edits are first committed to the cell and
        // then counted. If there are any, the copy is refused.
        viewCategorias.CloseEditor();
        viewCategorias.UpdateCurrentRow();
        if (ContarCambios() > 0)
        {
            XtraMessageBox.Show(this,
                "Guarde o cancele sus cambios antes de copiar: la copia toma lo que está guardado, no lo que está a medias en esta pantalla.",
                Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        using var dlg = new FrmPuntoCopiarCaja(PartesRuteo.Categorias);
        if (dlg.ShowDialog(this) != DialogResult.OK) return;
        // Unchecking raises CheckedChanged, which clears the row filter before Cargar rebuilds the
        // table from the database.
        chkSoloPropias.Checked = false;
        Cargar();
    }

    // ============================================================================================
    #region Designer

    private System.ComponentModel.IContainer? components = null;
    private DevExpress.XtraGrid.GridControl gridCategorias;
    private DevExpress.XtraGrid.Views.Grid.GridView viewCategorias;
    /// <summary>
    /// Toggles the filter to categories with their own points in some register.
    /// </summary>
    private CheckEdit chkSoloPropias;
    private LabelControl lblExplica;
    private LabelControl lblTitulo;
    private LabelControl lblResumen;
    /// <summary>
    /// Flows right to left, so Cancelar, added first, sits rightmost, followed by Guardar and then
    /// Copiar.
    /// </summary>
    private System.Windows.Forms.FlowLayoutPanel pnlBotones;
    private SimpleButton btnCancelar;
    private SimpleButton btnGuardar;
    private SimpleButton btnCopiar;

    protected override void Dispose(bool disposing)
    {
        // components is null unless something assigns it, and only then is it disposed.
        if (disposing && components is not null) components.Dispose();
        base.Dispose(disposing);
    }

    /// <summary>Layout: la grilla ocupa el centro y crece con la ventana; los rótulos y el
    /// resumen envuelven con el texto (no se cortan al agrandar la pantalla).</summary>
    private void InitializeComponent()
    {
        gridCategorias = new DevExpress.XtraGrid.GridControl();
        viewCategorias = new DevExpress.XtraGrid.Views.Grid.GridView();
        chkSoloPropias = new CheckEdit();
        lblExplica = new LabelControl();
        lblTitulo = new LabelControl();
        lblResumen = new LabelControl();
        pnlBotones = new System.Windows.Forms.FlowLayoutPanel();
        btnCancelar = new SimpleButton();
        btnGuardar = new SimpleButton();
        btnCopiar = new SimpleButton();
        ((System.ComponentModel.ISupportInitialize)gridCategorias).BeginInit();
        ((System.ComponentModel.ISupportInitialize)viewCategorias).BeginInit();
        ((System.ComponentModel.ISupportInitialize)chkSoloPropias.Properties).BeginInit();
        pnlBotones.SuspendLayout();
        SuspendLayout();

        // gridCategorias
        gridCategorias.Dock = System.Windows.Forms.DockStyle.Fill;
        gridCategorias.Location = new System.Drawing.Point(0, 146);
        gridCategorias.MainView = viewCategorias;
        gridCategorias.Name = "gridCategorias";
        gridCategorias.Size = new System.Drawing.Size(900, 356);
        gridCategorias.TabIndex = 3;
        gridCategorias.ViewCollection.AddRange([viewCategorias]);

        // viewCategorias
        viewCategorias.GridControl = gridCategorias;
        viewCategorias.Name = "viewCategorias";
        viewCategorias.OptionsBehavior.Editable = true;
        viewCategorias.OptionsBehavior.EditorShowMode = DevExpress.Utils.EditorShowMode.MouseDown;
        viewCategorias.OptionsFind.AlwaysVisible = true;
        viewCategorias.OptionsSelection.MultiSelect = false;
        viewCategorias.OptionsView.ColumnAutoWidth = false;
        viewCategorias.OptionsView.ShowGroupPanel = false;
        viewCategorias.OptionsView.ShowIndicator = false;
        viewCategorias.CellValueChanged += viewCategorias_CellValueChanged;
        viewCategorias.CustomColumnDisplayText += viewCategorias_CustomColumnDisplayText;
        viewCategorias.RowCellStyle += viewCategorias_RowCellStyle;

        // chkSoloPropias
        chkSoloPropias.Dock = System.Windows.Forms.DockStyle.Top;
        chkSoloPropias.Location = new System.Drawing.Point(0, 122);
        chkSoloPropias.Name = "chkSoloPropias";
        chkSoloPropias.Padding = new System.Windows.Forms.Padding(10, 0, 12, 0);
        chkSoloPropias.Properties.Caption = "Solo las categorías que alguna caja tiene con destino propio";
        chkSoloPropias.Size = new System.Drawing.Size(900, 24);
        chkSoloPropias.TabIndex = 2;
        chkSoloPropias.CheckedChanged += chkSoloPropias_CheckedChanged;

        // lblExplica
        lblExplica.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.Vertical;
        lblExplica.Dock = System.Windows.Forms.DockStyle.Top;
        lblExplica.Appearance.TextOptions.WordWrap = WordWrap.Wrap;
        lblExplica.Appearance.Options.UseTextOptions = true;
        lblExplica.Location = new System.Drawing.Point(0, 44);
        lblExplica.Name = "lblExplica";
        lblExplica.Padding = new System.Windows.Forms.Padding(12, 4, 12, 8);
        lblExplica.Size = new System.Drawing.Size(900, 78);
        lblExplica.TabIndex = 1;
        lblExplica.Text = "Cada renglón es una categoría y cada columna una caja.";

        // lblTitulo
        lblTitulo.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.Vertical;
        lblTitulo.Dock = System.Windows.Forms.DockStyle.Top;
        lblTitulo.Location = new System.Drawing.Point(0, 0);
        lblTitulo.Name = "lblTitulo";
        lblTitulo.Padding = new System.Windows.Forms.Padding(12, 12, 12, 4);
        lblTitulo.Size = new System.Drawing.Size(900, 44);
        lblTitulo.TabIndex = 0;
        lblTitulo.Text = "A dónde sale cada categoría, desde cada caja";

        // lblResumen
        lblResumen.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.Vertical;
        lblResumen.Dock = System.Windows.Forms.DockStyle.Bottom;
        lblResumen.Appearance.TextOptions.WordWrap = WordWrap.Wrap;
        lblResumen.Appearance.Options.UseTextOptions = true;
        lblResumen.Location = new System.Drawing.Point(0, 502);
        lblResumen.Name = "lblResumen";
        lblResumen.Padding = new System.Windows.Forms.Padding(12, 6, 12, 2);
        lblResumen.Size = new System.Drawing.Size(900, 28);
        lblResumen.TabIndex = 4;

        // pnlBotones
        pnlBotones.Controls.Add(btnCancelar);
        pnlBotones.Controls.Add(btnGuardar);
        pnlBotones.Controls.Add(btnCopiar);
        pnlBotones.Dock = System.Windows.Forms.DockStyle.Bottom;
        pnlBotones.FlowDirection = System.Windows.Forms.FlowDirection.RightToLeft;
        pnlBotones.Location = new System.Drawing.Point(0, 530);
        pnlBotones.Name = "pnlBotones";
        pnlBotones.Padding = new System.Windows.Forms.Padding(8, 6, 8, 8);
        pnlBotones.Size = new System.Drawing.Size(900, 60);
        pnlBotones.TabIndex = 5;

        // btnCancelar
        btnCancelar.DialogResult = System.Windows.Forms.DialogResult.Cancel;
        btnCancelar.Location = new System.Drawing.Point(778, 9);
        btnCancelar.Name = "btnCancelar";
        btnCancelar.Size = new System.Drawing.Size(106, 40);
        btnCancelar.TabIndex = 2;
        btnCancelar.Text = "Cancelar";

        // btnGuardar
        btnGuardar.Location = new System.Drawing.Point(666, 9);
        btnGuardar.Name = "btnGuardar";
        btnGuardar.Size = new System.Drawing.Size(106, 40);
        btnGuardar.TabIndex = 1;
        btnGuardar.Text = "Guardar";
        btnGuardar.Click += btnGuardar_Click;

        // btnCopiar
        btnCopiar.Location = new System.Drawing.Point(456, 9);
        btnCopiar.Name = "btnCopiar";
        btnCopiar.Size = new System.Drawing.Size(204, 40);
        btnCopiar.TabIndex = 0;
        btnCopiar.Text = "Copiar de una caja a otra…";
        btnCopiar.Click += btnCopiar_Click;

        // FrmPuntoCategoriasCajas
        CancelButton = btnCancelar;
        ClientSize = new System.Drawing.Size(900, 590);
        Controls.Add(gridCategorias);
        Controls.Add(chkSoloPropias);
        Controls.Add(lblExplica);
        Controls.Add(lblTitulo);
        Controls.Add(lblResumen);
        Controls.Add(pnlBotones);
        MinimizeBox = false;
        MinimumSize = new System.Drawing.Size(520, 440);
        Name = "FrmPuntoCategoriasCajas";
        StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
        Text = "Categorías por caja";
        Load += FrmPuntoCategoriasCajas_Load;
        ((System.ComponentModel.ISupportInitialize)gridCategorias).EndInit();
        ((System.ComponentModel.ISupportInitialize)viewCategorias).EndInit();
        ((System.ComponentModel.ISupportInitialize)chkSoloPropias.Properties).EndInit();
        pnlBotones.ResumeLayout(false);
        ResumeLayout(false);
        PerformLayout();
    }

    #endregion
}
