using System.Data;
using System.Globalization;
using DevExpress.Utils;
using DevExpress.XtraEditors;
using DevExpress.XtraGrid.Columns;
using DevExpress.XtraGrid.Views.Base;
using DevExpress.XtraGrid.Views.Grid;
using IxriZo.Cajas;
using IxriZo.Core.Restaurante;
using IxriZo.Helpers;
using DevExpress.XtraEditors.Repository;

namespace IxriZo.Restaurante;

/// <summary>
/// «¿Por qué punto de impresión sale CADA artículo?»: la planilla de los artículos forzados.
///
/// <para>La ruta normal es POR CATEGORÍA: todo lo de «Bebidas» a la Barra. Un artículo forzado sale por su
/// punto aunque su categoría diga otra cosa.</para>
///
/// <para><b>La planilla, caja por caja</b>: la columna «Todas las cajas» vale para cualquier caja, y cada
/// columna de caja dice, para CADA artículo, por dónde sale si se pide <b>desde esa</b> caja.</para>
///
/// <para>Comparte el <b>mismo</b> criterio que la impresión: <see cref="RuteoImpresion"/> del Core. Una celda
/// vacía dice a dónde salen las comandas <b>si</b> ese artículo se pide por esa caja.</para>
/// </summary>
public sealed class FrmPuntoForzadoArticulos : DevExpress.XtraEditors.XtraForm
{
    /// <summary>
    /// La columna del forzado &quot;para todas las cajas&quot; — <b>no</b> lleva el número de ninguna caja, así
    /// que no puede chocar con las demás.
    /// </summary>
    private const string ColTodas = "P_T";

    /// <summary>
    /// Prefijo de las columnas de cada caja: <c>P_1</c>, <c>P_2</c>… así el nombre de la columna NO depende del
    /// de la caja (que puede tener espacios, tildes o ser un número) y nunca colisiona con columnas estándar del
    /// grid.
    /// </summary>
    private const string PrefijoCaja = "P_";

    /// <summary>Si la base tiene la columna del forzado «para todas las cajas».</summary>
    private bool _hayColumnaTodas;

    private System.ComponentModel.IContainer? components = null;
    private DevExpress.XtraGrid.GridControl gridArticulos;
    private GridView viewArticulos;
    private CheckEdit chkSoloForzados;
    private LabelControl lblExplica;
    private LabelControl lblTitulo;
    private LabelControl lblResumen;
    private FlowLayoutPanel pnlBotones;
    private SimpleButton btnCancelar;
    private SimpleButton btnGuardar;
    private SimpleButton btnCopiar;

    private readonly DataTable _dt = new();
    private readonly RepositoryItemLookUpEdit _repPunto = new();
    private ConfigRuteo _config = ConfigRuteo.Vacia;
    private IReadOnlyList<CajaDelCatalogo> _cajas = [];

    /// <summary>
    /// Qué caja (o <c>null</c> = la del forzado «para todas las cajas») hay detrás de cada columna: el nombre de
    /// la columna es <c>P_</c> + el número de la caja, y desde esta tabla se llega al número sin parsear.
    /// </summary>
    private readonly Dictionary<string, int?> _cajaDeColumna = new();

    /// <summary>
    /// Forzado tal y como estaba al abrir, por (artículo, caja) — el <c>null</c> es el de «para todas las cajas»: contra
    /// esto se compara si &quot;hay cambios sin guardar&quot; y se decide qué hay que grabar.
    /// </summary>
    private readonly Dictionary<(int IdArticulo, int? IdCaja), int> _original = new();

    public FrmPuntoForzadoArticulos()
    {
        InitializeComponent();
        ConfigurarUi();
    }

    /// <summary>Estilo de la pantalla y el selector de punto de las celdas.</summary>
    private void ConfigurarUi()
    {
        // Un ÚNICO estilo: Paleta + Diseno.
        Diseno.Rotulo(lblTitulo, Diseno.Tipo.Titulo2);
        Diseno.Rotulo(lblExplica, Diseno.Tipo.Cuerpo, Diseno.Paleta.TextoSecundario);
        Diseno.Rotulo(lblResumen, Diseno.Tipo.Nota, Diseno.Paleta.TextoSecundario);
        Diseno.Boton(btnGuardar, EstiloBoton.Relleno, Diseno.Paleta.Verde);
        Diseno.Boton(btnCancelar, EstiloBoton.Neutro);
        Diseno.Boton(btnCopiar, EstiloBoton.Neutro);
        btnCopiar.ToolTip = "Deja los forzados de una o varias cajas iguales que los de otra caja.";
        lblExplica.Text = "Un artículo forzado sale por ese punto aunque su categoría diga otra cosa. «Todas las cajas» " +
                          "vale para cualquier caja; la columna de una caja manda sobre ella DESDE ESA CAJA. Una celda " +
                          "vacía dice a dónde sale hoy: por el forzado de todas las cajas o por su categoría. Para quitar " +
                          "un forzado, borre la celda con la ✕.";

        // El mismo LookUp en TODAS las columnas de punto.
        _repPunto.DisplayMember = "Nombre";
        _repPunto.ValueMember = "IdPunto";
        _repPunto.NullText = string.Empty;
        _repPunto.ShowHeader = false;
        _repPunto.ShowFooter = false;
        _repPunto.Columns.Add(new DevExpress.XtraEditors.Controls.LookUpColumnInfo(
            "Nombre", "Punto"));
        // Allowing null input is what lets a cell go back to empty, meaning "no override".
        _repPunto.AllowNullInput = DefaultBoolean.True;

        // La ✕ del propio control de la celda: «que no salga por ningún punto» de un clic.
        _repPunto.Buttons.Add(new DevExpress.XtraEditors.Controls.EditorButton(
            DevExpress.XtraEditors.Controls.ButtonPredefines.Delete) { ToolTip = "Quitar el punto forzado" });
        _repPunto.ButtonClick += (s, e) =>
        {
            // The delete button empties the cell (null), which Valor reads as "no override" and
            // Cambios turns into a removal.
            if (e.Button.Kind == DevExpress.XtraEditors.Controls.ButtonPredefines.Delete && s is DevExpress.XtraEditors.BaseEdit encargado)
                encargado.EditValue = null;
        };
        // PostEditor makes a choice in the dropdown update the row at once, so the summary and the
        // grey/red colouring follow without leaving the cell.
        _repPunto.EditValueChanged += (_, _) => viewArticulos.PostEditor(); // sin esto hay que salir de la celda para que cuente
        gridArticulos.RepositoryItems.Add(_repPunto);
    }

    private void FrmPuntoForzadoArticulos_Load(object? sender, EventArgs e) => Cargar();

    // ----- carga -------------------------------------------------------

    private void Cargar()
    {
        DataTable articulos;
        bool hayCajas;
        try
        {
            using var cn = SqlConnectionFactory.OpenNew(nameof(Cargar));
            _config = RuteoImpresionRepo.Cargar(cn);
            _cajas = CatalogoCajas.Listar(cn, null, false, out hayCajas);
            articulos = RuteoImpresionRepo.ArticulosParaForzar(cn, out _hayColumnaTodas);
        }
        catch (Exception ex)
        {
            XtraMessageBox.Show(this, "No se pudo leer la configuración de impresión:\n" + ex.Message,
                Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
            // After a read error nothing can be saved or copied, because the data the changes
            // would be compared against is missing.
            btnGuardar.Enabled = false;
            btnCopiar.Enabled = false;
            return;
        }

        if (_config.NombresPunto.Count == 0)
        {
            lblExplica.Text = "No hay puntos de impresión dados de alta: primero cree las estaciones (Cocina, " +
                              "Barra…) en la pantalla anterior con «Nuevo».";
            // With no printers at all, the grid is never built and saving and copying stay
            // disabled.
            btnGuardar.Enabled = btnCopiar.Enabled = false;
            return;
        }

        // Nada que copiar si la base no tiene forzado por caja.
        btnCopiar.Enabled = _config.HayForzadoPorCaja;

        LlenarPuntos();
        ArmarTabla(articulos);
        ConfigurarColumnas();
        PintarResumen();
    }

    private void LlenarPuntos()
    {
        // Primero los activos (en su orden), los desactivados al final y señalados — para poder limpiar un
        // forzado que apunta a un punto desactivado.
        var puntos = new DataTable();
        puntos.Columns.Add("IdPunto", typeof(int));
        puntos.Columns.Add("Nombre", typeof(string));
        // Active printers come first and then the rest, each group sorted by name, ignoring case,
        // in the current culture.
        foreach (var kv in _config.NombresPunto
                     .OrderBy(kv => _config.PuntosActivos.Contains(kv.Key) ? 0 : 1)
                     .ThenBy(kv => kv.Value, StringComparer.CurrentCultureIgnoreCase))
        {
            // A printer with an empty name is shown as "Punto <id>", the same as in NombrePunto.
            var nombre = kv.Value.Length > 0 ? kv.Value : $"Punto {kv.Key}";
            puntos.Rows.Add(kv.Key,
                _config.PuntosActivos.Contains(kv.Key) ? nombre : nombre + " (desactivado)");
        }
        _repPunto.DataSource = puntos;
    }

    /// <summary>Las cajas que llevan una columna: las activas del catálogo + cualquiera que tenga forzados.</summary>
    private List<(int Caja, string Encabezado, string ParaQue)> CajasDeColumna()
    {
        // Un forzado apunta a una caja: si esa caja ya no sale en el catálogo, igual hay que verlo y poder
        // limpiarlo, y el encabezado lo dice.
        var conForzados = _config.ForzadosPorCaja.Values.SelectMany(d => d.Keys).ToHashSet();
        var salida = new List<(int, string, string)>();
        foreach (var caja in _cajas)
            if (caja.Activa || conForzados.Contains(caja.IdCaja))
                salida.Add((caja.IdCaja,
                    caja.Activa ? caja.Nombre : caja.Nombre + " (inactiva)",
                    caja.ToString()));
        // Registers that still have overrides but are missing from the catalogue get a column of
        // their own, in id order, so those overrides can still be seen and cleared.
        foreach (var idCaja in conForzados.Where(id => _cajas.All(c => c.IdCaja != id)).OrderBy(id => id))
            salida.Add((idCaja, "Caja " + idCaja + " (no está en el catálogo)", "Caja " + idCaja));
        return salida;
    }

    private void ArmarTabla(DataTable articulos)
    {
        // Se desengancha la fuente mientras se rearman las columnas.
        gridArticulos.DataSource = null;
        _dt.Rows.Clear();
        _dt.Columns.Clear();
        _dt.Columns.Add("IdArticulo", typeof(int));
        _dt.Columns.Add("Clave", typeof(string));
        _dt.Columns.Add("Articulo", typeof(string));
        _dt.Columns.Add("IdCategoria", typeof(int));
        _dt.Columns.Add("Categoria", typeof(string));
        _dt.Columns.Add(ColTodas, typeof(int));
        _cajaDeColumna.Clear();
        // _cajaDeColumna lists every printer column, and only those. The editor, the painting, the
        // summary and Cambios all iterate over it.
        _cajaDeColumna[ColTodas] = null;

        // Una columna por caja ACTIVA, más cualquiera que tenga forzados aunque ya no figure como caja.
        var cajasDeCols = _config.HayForzadoPorCaja ? CajasDeColumna() : [];
        foreach (var col in cajasDeCols)
        {
            // The invariant culture keeps the name as plain digits (P_12), the same format used
            // when filling cells and looking up the column.
            var nombre = PrefijoCaja + col.Caja.ToString(CultureInfo.InvariantCulture);
            _dt.Columns.Add(nombre, typeof(int));
            _cajaDeColumna[nombre] = col.Caja;
        }

        _original.Clear();
        _dt.BeginLoadData();
        foreach (DataRow art in articulos.Rows)
        {
            var idArt = Convert.ToInt32(art["IdArticulo"]);
            // A NULL Activo is treated as inactive.
            var activo = art["Activo"] is not DBNull && Convert.ToBoolean(art["Activo"]);
            var fila = _dt.NewRow();
            fila["IdArticulo"] = idArt;
            fila["Clave"] = art["Clave"]?.ToString() ?? string.Empty;
            var nombre = art["Nombre"]?.ToString() ?? string.Empty;
            fila["Articulo"] = activo ? nombre : nombre + " (inactivo)";
            // A NULL category becomes 0, which is the value passed to the routing as "no
            // category".
            fila["IdCategoria"] = art["IdCategoria"] is DBNull
                ? 0 : Convert.ToInt32(art["IdCategoria"]);
            fila["Categoria"] = art["Categoria"]?.ToString() ?? string.Empty;

            // «Para todas las cajas»: con una base antigua la consulta da IdPunto = NULL y la celda queda vacía.
            if (art["IdPunto"] is not DBNull)
            {
                var punto = Convert.ToInt32(art["IdPunto"]);
                fila[ColTodas] = punto;
                _original[(idArt, null)] = punto;
            }

            // … y cada caja con forzados.
            var porCaja = _config.ForzadosDe(idArt);
            if (porCaja is not null)
                foreach (var col in cajasDeCols)
                    if (porCaja.TryGetValue(col.Caja, out var punto))
                    {
                        fila[PrefijoCaja + col.Caja.ToString(CultureInfo.InvariantCulture)] = punto;
                        _original[(idArt, col.Caja)] = punto;
                    }

            _dt.Rows.Add(fila);
        }

        _dt.EndLoadData();
        // AcceptChanges marks the loaded values as unchanged. Pending changes are worked out
        // against _original, not against the DataRow state.
        _dt.AcceptChanges();
        gridArticulos.DataSource = _dt;
        // PopulateColumns creates the grid columns from _dt with default captions, so the captions
        // and tooltips can only be set after it.
        viewArticulos.PopulateColumns();

        // Después del PopulateColumns: el título de cada columna de caja.
        foreach (var col in cajasDeCols)
        {
            var columna = viewArticulos.Columns[PrefijoCaja + col.Caja.ToString(CultureInfo.InvariantCulture)];
            if (columna is null) continue;
            columna.Caption = col.Encabezado;
            columna.ToolTip = "El punto por el que sale el artículo pedido DESDE " + col.ParaQue + ".";
        }
    }

    private void ConfigurarColumnas()
    {
        // 1. Los ids no se ven.
        foreach (var campo in new[] { "IdArticulo", "IdCategoria" })
        {
            var columna = viewArticulos.Columns[campo];
            if (columna is not null) columna.Visible = false;
        }

        // 2. Columnas fijas a la izquierda.
        Fija("Clave", "Clave", 90);
        Fija("Articulo", "Artículo", 230);
        if (viewArticulos.Columns["Categoria"] is { } colCategoria)
        {
            colCategoria.Caption = "Categoría";
            colCategoria.OptionsColumn.AllowEdit = false;
            colCategoria.Width = 140;
        }

        // 3. Las columnas de los puntos: el combo en la celda. Hay una por cada caja (más la de todas las
        //    cajas): el artículo puede salir por uno distinto desde cada una.
        foreach (GridColumn columna in viewArticulos.Columns)
            if (_cajaDeColumna.ContainsKey(columna.FieldName))
            {
                columna.ColumnEdit = _repPunto;
                columna.Width = 190;
                if (columna.FieldName == ColTodas)
                {
                    // Sin la columna en la base sale igual, pero no se puede editar.
                    columna.Caption = "Todas las cajas";
                    columna.ToolTip = "El punto por el que sale el artículo desde CUALQUIER caja que no tenga el suyo.";
                    // Without the column in the database, the all-registers value is shown and
                    // used in the preview but cannot be edited, because it could not be saved.
                    columna.OptionsColumn.AllowEdit = _hayColumnaTodas;
                }
            }
    }

    /// <summary>Fija una columna a la izquierda, de solo lectura con su título.</summary>
    private void Fija(string campo, string titulo, int ancho)
    {
        if (viewArticulos.Columns[campo] is not { } columna) return;
        columna.Caption = titulo;
        columna.Width = ancho;
        columna.OptionsColumn.AllowEdit = false;
        columna.Fixed = FixedStyle.Left;
    }

    /// <summary>De un valor del grid a un punto: <c>null</c> (celda vacía) si no hay punto.</summary>
    private static int? Valor(object? v) => v is null or DBNull ? null : Convert.ToInt32(v);

    /// <summary>Adónde sale el artículo por la caja que indica la columna, según el MISMO servicio que la impresión.</summary>
    private DestinoImpresion Destino(int idCategoria, int? todas, IReadOnlyDictionary<int, int>? porCaja, int? idCaja)
        => RuteoImpresion.Destinos(idCategoria, todas, idCaja, _config.Reglas, _config.PuntosActivos, porCaja);

    // ----- pintura -----------------------------------------------------

    /// <summary>
    /// Qué pone CADA celda vacía: a dónde saldría el artículo PEDIDO POR ESA CAJA, por el forzado de todas las
    /// cajas o por su categoría; la celda con forzado muestra su punto.
    /// </summary>
    private void viewArticulos_CustomColumnDisplayText(object? sender, CustomColumnDisplayTextEventArgs e)
    {
        // Manda DESDE LA CAJA de esa columna: el de «todas las cajas» (col = null) y, si no, el de la suya.
        if (e.Column is null || !_cajaDeColumna.TryGetValue(e.Column.FieldName, out var col)) return;

        // Solo las celdas vacías: la que tiene forzado ya muestra su punto.
        if (e.ListSourceRowIndex < 0 || Valor(e.Value) is not null) return;

        var idCategoria = Convert.ToInt32(viewArticulos.GetListSourceRowCellValue(e.ListSourceRowIndex,
            "IdCategoria") ?? 0);
        // For the «Todas las cajas» column itself (col = null) the empty cell is the one being
        // explained, so no all-registers value is passed and only the category route remains. For
        // a register column, the value next to it in «Todas las cajas» is what that register falls
        // back on.
        var todas = col is null ? null : Valor(viewArticulos.GetListSourceRowCellValue(e.ListSourceRowIndex, ColTodas));
        // porCaja is null because this cell is empty: this register has no override of its own, so
        // the result comes from the all-registers value or from the category.
        DestinoImpresion forzado = Destino(idCategoria, todas, null, col);
        // An unresolved destination means the item would print nowhere from this register.
        // RowCellStyle paints the same case in red.
        if (!forzado.Resuelto) { e.DisplayText = "— ninguna estación —"; return; }   // un destino ROTO, en rojo
        var donde = string.Join(", ", forzado.Puntos.Select(NombrePunto));

        // En las cajas SIN el suyo, el de «todas las cajas» se nota que va detrás (no es el de la categoría).
        var vienePorTodas = todas is not null && _config.PuntosActivos.Contains(todas.Value);
        e.DisplayText = vienePorTodas ? "→ " + donde + " (como en todas)" : "→ " + donde + " (su categoría)";
    }

    /// <summary>Gris si no hay forzado; <b>rojo</b> si apunta a un punto desactivado o el artículo no tiene destino.</summary>
    private void viewArticulos_RowCellStyle(object? sender, RowCellStyleEventArgs e)
    {
        if (e.Column is null || !_cajaDeColumna.TryGetValue(e.Column.FieldName, out var col)) return;
        var forzado = Valor(viewArticulos.GetRowCellValue(e.RowHandle, e.Column));
        if (forzado is not null)
        {
            // An override to a disabled printer is shown in red. An override to an active printer
            // keeps its default colour.
            if (!_config.PuntosActivos.Contains(forzado.Value))
                e.Appearance.ForeColor = Diseno.Paleta.Rojo;
            return;
        }

        var idCategoria = Convert.ToInt32(viewArticulos.GetRowCellValue(e.RowHandle, "IdCategoria") ?? 0);
        var todas = col is null ? null : Valor(viewArticulos.GetRowCellValue(e.RowHandle, ColTodas));
        // An empty cell is grey when it resolves to some printer and red when the item would not
        // print from that register.
        e.Appearance.ForeColor = Destino(idCategoria, todas, null, col).Resuelto ? Diseno.Paleta.TextoTerciario : Diseno.Paleta.Rojo;
    }

    private void viewArticulos_CellValueChanged(object? sender, CellValueChangedEventArgs e)
    {
        // The row is repainted because other cells in the row depend on «Todas las cajas» through
        // Destino.
        viewArticulos.RefreshRow(e.RowHandle); // que el gris se ponga/borre al cambiar el forzado
        PintarResumen();
    }

    private void chkSoloForzados_CheckedChanged(object? sender, EventArgs e)
    {
        if (!chkSoloForzados.Checked || !_dt.Columns.Contains("IdArticulo"))
        {
            _dt.DefaultView.RowFilter = string.Empty;
            return;
        }

        // Un artículo entra si tiene forzado en cualquiera de las columnas de punto.
        var ids = _dt.Rows.Cast<DataRow>()
            .Where(f => _cajaDeColumna.Keys.Any(c => Valor(f[c]) is not null))
            .Select(f => Convert.ToInt32(f["IdArticulo"]).ToString(CultureInfo.InvariantCulture))
            .ToList();
        // With no overridden items, an IN with an empty list would not be a valid filter
        // expression. An id of -1 is used instead so that no row passes.
        _dt.DefaultView.RowFilter = ids.Count == 0
            ? "IdArticulo = -1"
            : "IdArticulo IN (" + string.Join(",", ids) + ")";
    }

    // ----- guardado ----------------------------------------------------

    /// <summary>
    /// Lo que cambió respecto a lo leído al abrir: una entrada por (artículo, caja) cuyo punto difiere.
    /// </summary>
    private List<CambioForzado> Cambios()
    {
        var salida = new List<CambioForzado>();
        foreach (DataRow f in _dt.Rows)
        {
            var idArt = Convert.ToInt32(f["IdArticulo"]);
            foreach (var (nombre, col) in _cajaDeColumna)
            {
                var punto = Valor(f[nombre]);
                // A pair missing from _original counts as "no override". So a cell that started
                // empty and is still empty is not a change, while clearing a loaded value sends a
                // change with a null printer.
                int? eraBase = _original.TryGetValue((idArt, col), out var guardado) ? guardado : null;
                if (punto != eraBase)
                    salida.Add(new CambioForzado(idArt, col, punto));
            }

        }
        return salida;
    }

    private void PintarResumen()
    {
        var paraTodas = 0; var porCaja = 0; var apuntanMal = 0;
        foreach (DataRow f in _dt.Rows)
            foreach (var (nombre, col) in _cajaDeColumna)
            {
                // Each non-empty cell counts once. An item overridden in «Todas» and in two
                // registers adds 1 to paraTodas and 2 to porCaja.
                if (Valor(f[nombre]) is not { } valor) continue;
                if (col is null) paraTodas++; else porCaja++;
                if (!_config.PuntosActivos.Contains(valor)) apuntanMal++;
            }
        var partes = new List<string>
        {
            paraTodas == 1 ? "1 artículo forzado para todas las cajas" : $"{paraTodas} artículos forzados para todas las cajas",
        };
        if (_config.HayForzadoPorCaja)
            partes.Add(porCaja == 1 ? "1 excepción de una caja" : $"{porCaja} excepciones por caja");
        else
            partes.Add("esta base todavía no puede forzar POR CAJA (le falta la V555: Verificar/Reparar tablas)");
        if (!_hayColumnaTodas)
            partes.Add("le falta Articulos.IdPuntoImpresion: el forzado para todas las cajas no se puede guardar");
        if (apuntanMal > 0)
            partes.Add(apuntanMal == 1
                ? "1 apunta a un punto DESACTIVADO (no se usa)" : $"{apuntanMal} apuntan a un punto DESACTIVADO (no se usan)");

        // The pending-change count is recomputed from the whole table on every edit.
        var enCambio = Cambios().Count;
        if (enCambio > 0)
            partes.Add(enCambio == 1 ? "1 cambio sin guardar" : $"{enCambio} cambios sin guardar");

        lblResumen.Text = string.Join(" · ", partes) + ".";
    }

    // ----- guardar -----------------------------------------------------

    private string NombrePunto(int id) => _config.NombresPunto.TryGetValue(id, out var n) && n.Length > 0 ? n : $"Punto {id}";

    private string NombreCaja(int id) => _cajas.FirstOrDefault(c => c.IdCaja == id)?.Nombre ?? $"Caja {id}";

    private void btnGuardar_Click(object? sender, EventArgs e)
    {
        // Lo que aún esté en edición: si no, el último cambio no se guarda.
        viewArticulos.CloseEditor();
        viewArticulos.UpdateCurrentRow();

        var cambios = Cambios();

        // Sin cambios no se abre ni la conexión.
        if (cambios.Count == 0) { DialogResult = DialogResult.OK; return; }

        // Avisos antes de tocar la base.
        var avisos = new List<string>();

        // Los que se quedan sin estación: a esos no les llega la comanda NUNCA.
        var quedanSinEstacion = ArticulosQueSeQuedanSinEstacion(cambios);
        // At most 12 items are listed. For example, 15 items give 12 lines plus "… y 3 más".
        if (quedanSinEstacion.Count > 0)
            avisos.Add("Se quedan SIN estación y nadie los va a preparar:\n  · " +
                       string.Join("\n  · ", quedanSinEstacion.Take(12)) +
                       (quedanSinEstacion.Count > 12 ? $"\n  · … y {quedanSinEstacion.Count - 12} más" : string.Empty));

        // Only changed cells are checked here. Overrides already pointing to a disabled printer
        // were counted in the summary and are not warned about again.
        var aPuntoDesactivo = cambios.Where(c => c.IdPunto is { } p && !_config.PuntosActivos.Contains(p)).ToList();
        if (aPuntoDesactivo.Count > 0)
            avisos.Add(aPuntoDesactivo.Count == 1
                ? "1 forzado apunta a un punto DESACTIVADO: no se usa hasta que el punto se reactive."
                : $"{aPuntoDesactivo.Count} forzados apuntan a un punto DESACTIVADO: no se usan hasta que el punto se reactive.");

        if (avisos.Count > 0)
        {
            var mensaje = string.Join("\n\n", avisos) + "\n\n¿Guardar de todos modos?";
            // Button2 (No) is the default, so pressing Enter does not save over the warnings.
            if (XtraMessageBox.Show(this, mensaje, Text, MessageBoxButtons.YesNo, MessageBoxIcon.Warning,
                    MessageBoxDefaultButton.Button2) != DialogResult.Yes)
                return;
        }

        try
        {
            using var cn = SqlConnectionFactory.OpenNew(nameof(btnGuardar_Click));
            // All changes go into a single transaction: either they are all written or none are,
            // which is what the error message promises.
            using var tx = cn.BeginTransaction();
            RuteoImpresionRepo.GuardarForzados(cn, tx, cambios);
            tx.Commit();
        }
        catch (Exception ex)
        {
            XtraMessageBox.Show(this, "No se guardó nada:\n" + ex.Message, Text,
                MessageBoxButtons.OK, MessageBoxIcon.Error);
            return;
        }

        // The cache is cleared only after a commit. If the save fails, the method returns before
        // this line and the cached routing stays as it was.
        RuteoImpresionRepo.InvalidarCache();
        DialogResult = DialogResult.OK;
    }

    /// <summary>
    /// Copiar los FORZADOS de una caja a otra. El diálogo toma lo GUARDADO: una copia desde una grilla con
    /// cambios a medias no le diría a nadie qué se iba a reemplazar exactamente — por eso se pide guardar
    /// antes.
    /// </summary>
    private void btnCopiar_Click(object? sender, EventArgs e)
    {
        viewArticulos.CloseEditor();
        viewArticulos.UpdateCurrentRow();
        // Copying works from the saved data and then reloads the screen, so any unsaved edits
        // would be lost or hidden. That is why the user has to save or cancel first.
        if (Cambios().Count > 0)
        {
            XtraMessageBox.Show(this,
                "Guarde o cancele sus cambios antes de copiar: la copia toma lo que está guardado, no lo que está a medias en esta pantalla.",
                Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        // The copy dialog receives only the override part of the routing.
        using var dlg = new FrmPuntoCopiarCaja(PartesRuteo.Forzados);
        if (dlg.ShowDialog(this) == DialogResult.OK)
        {
            // The filter is switched off before reloading. The reload rebuilds the columns, and
            // the saved id list would no longer match the new rows.
            chkSoloForzados.Checked = false;
            Cargar();
        }
    }

    /// <summary>
    /// Artículos que se quedarían SIN NINGÚN punto al guardar: ni la ruta de su categoría ni su forzado,
    /// comparando lo que hay HOY (lo guardado) con lo que va a quedar, caja por caja.
    /// </summary>
    private List<string> ArticulosQueSeQuedanSinEstacion(List<CambioForzado> cambios)
    {
        // Una simulación por caja activa —y por la del forzado «de todas las cajas» (null).
        var puntosCaja = new List<int?> { null };
        // The null entry simulates an order from a register that has no column of its own. Only
        // active registers are simulated, so a register that is inactive or missing from the
        // catalogue never produces a warning.
        puntosCaja.AddRange(_cajas.Where(c => c.Activa).Select(c => (int?)c.IdCaja));

        var salida = new List<string>();
        foreach (var art in cambios.Select(c => c.IdArticulo).Distinct())
        {
            // The item is looked up by id in the whole table, not in the filtered view, so the
            // check still works while «Solo los artículos…» hides rows.
            var f = _dt.Rows.Cast<DataRow>().FirstOrDefault(r => Convert.ToInt32(r["IdArticulo"]) == art);
            // Skipped if the item is not in the table.
            if (f is null) continue;
            var idCategoria = Convert.ToInt32(f["IdCategoria"]);

            // "Before" is rebuilt only from what was read at load time (_original), and "after"
            // only from the grid. This way an item is reported only when this save is what leaves
            // it with no printer, not when it already had none.
            int? eraBase = _original.TryGetValue((art, null), out var guardado) ? guardado : null;   // el de «todas» de ANTES
            var quedaBase = _original.Where(kv => kv.Key.IdArticulo == art && kv.Key.IdCaja is not null)
                .ToDictionary(kv => kv.Key.IdCaja!.Value, kv => kv.Value);
            var quedaTodas = Valor(f[ColTodas]);
            var quedaPorCaja = new Dictionary<int, int>();
            foreach (var (nombre, col) in _cajaDeColumna)
                if (col is not null && Valor(f[nombre]) is { } p)
                    quedaPorCaja[col.Value] = p;

            // Por CAJA: un artículo puede quedarse sin punto desde una caja y con él desde otra.
            var quedanSinEstacion = new List<string>();
            // The check runs register by register, because removing a register's override can
            // leave one register with nothing while the others still resolve.
            foreach (var idCaja in puntosCaja)
            {
                var antesResuelto = Destino(idCategoria, eraBase, quedaBase, idCaja).Resuelto;
                var ahoraResuelto = Destino(idCategoria, quedaTodas, quedaPorCaja, idCaja).Resuelto;
                if (antesResuelto && !ahoraResuelto) quedanSinEstacion.Add(idCaja is null ? "todas las cajas" : NombreCaja(idCaja.Value));
            }
            if (quedanSinEstacion.Count > 0)
                salida.Add($"{f["Articulo"]} (desde {string.Join(", ", quedanSinEstacion)})");
        }
        return salida;
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing && components != null)
            components.Dispose();
        base.Dispose(disposing);
    }

    private void InitializeComponent()
    {
        gridArticulos = new DevExpress.XtraGrid.GridControl();
        viewArticulos = new GridView();
        chkSoloForzados = new CheckEdit();
        lblExplica = new LabelControl();
        lblTitulo = new LabelControl();
        lblResumen = new LabelControl();
        pnlBotones = new FlowLayoutPanel();
        btnCancelar = new SimpleButton();
        btnGuardar = new SimpleButton();
        btnCopiar = new SimpleButton();
        ((System.ComponentModel.ISupportInitialize)gridArticulos).BeginInit();
        ((System.ComponentModel.ISupportInitialize)viewArticulos).BeginInit();
        ((System.ComponentModel.ISupportInitialize)chkSoloForzados.Properties).BeginInit();
        pnlBotones.SuspendLayout();
        SuspendLayout();
        //
        // gridArticulos
        //
        gridArticulos.Dock = DockStyle.Fill;
        gridArticulos.Location = new Point(0, 146);
        gridArticulos.MainView = viewArticulos;
        gridArticulos.Name = "gridArticulos";
        gridArticulos.Size = new Size(860, 356);
        gridArticulos.TabIndex = 3;
        gridArticulos.ViewCollection.AddRange(new BaseView[] { viewArticulos });
        //
        // viewArticulos
        //
        viewArticulos.GridControl = gridArticulos;
        viewArticulos.Name = "viewArticulos";
        viewArticulos.OptionsBehavior.Editable = true;
        viewArticulos.OptionsBehavior.EditorShowMode = EditorShowMode.MouseDown;
        viewArticulos.OptionsFind.AlwaysVisible = true;
        viewArticulos.OptionsSelection.MultiSelect = false;
        viewArticulos.OptionsView.ColumnAutoWidth = false;
        viewArticulos.OptionsView.ShowGroupPanel = false;
        viewArticulos.OptionsView.ShowIndicator = false;
        viewArticulos.CellValueChanged += viewArticulos_CellValueChanged;
        viewArticulos.CustomColumnDisplayText += viewArticulos_CustomColumnDisplayText;
        viewArticulos.RowCellStyle += viewArticulos_RowCellStyle;
        //
        // chkSoloForzados
        //
        chkSoloForzados.Dock = DockStyle.Top;
        chkSoloForzados.Location = new Point(0, 122);
        chkSoloForzados.Name = "chkSoloForzados";
        chkSoloForzados.Padding = new Padding(10, 0, 12, 0);
        chkSoloForzados.Properties.Caption = "Solo los artículos que tienen un punto forzado";
        chkSoloForzados.Size = new Size(860, 24);
        chkSoloForzados.TabIndex = 2;
        chkSoloForzados.CheckedChanged += chkSoloForzados_CheckedChanged;
        //
        // lblExplica
        //
        lblExplica.Appearance.TextOptions.WordWrap = WordWrap.Wrap;
        lblExplica.Appearance.Options.UseTextOptions = true;
        lblExplica.AutoSizeMode = LabelAutoSizeMode.Vertical;
        lblExplica.Dock = DockStyle.Top;
        lblExplica.Location = new Point(0, 44);
        lblExplica.Name = "lblExplica";
        lblExplica.Padding = new Padding(12, 4, 12, 8);
        lblExplica.Size = new Size(860, 78);
        lblExplica.TabIndex = 1;
        lblExplica.Text = "Un artículo forzado sale por ese punto aunque su categoría diga otra cosa.";
        //
        // lblTitulo
        //
        lblTitulo.AutoSizeMode = LabelAutoSizeMode.Vertical;
        lblTitulo.Dock = DockStyle.Top;
        lblTitulo.Location = new Point(0, 0);
        lblTitulo.Name = "lblTitulo";
        lblTitulo.Padding = new Padding(12, 12, 12, 4);
        lblTitulo.Size = new Size(860, 44);
        lblTitulo.TabIndex = 0;
        lblTitulo.Text = "Artículos con punto de impresión forzado";
        //
        // lblResumen
        //
        lblResumen.Appearance.TextOptions.WordWrap = WordWrap.Wrap;
        lblResumen.Appearance.Options.UseTextOptions = true;
        lblResumen.AutoSizeMode = LabelAutoSizeMode.Vertical;
        lblResumen.Dock = DockStyle.Bottom;
        lblResumen.Location = new Point(0, 502);
        lblResumen.Name = "lblResumen";
        lblResumen.Padding = new Padding(12, 6, 12, 2);
        lblResumen.Size = new Size(860, 28);
        lblResumen.TabIndex = 4;
        //
        // pnlBotones
        //
        pnlBotones.Controls.Add(btnCancelar);
        pnlBotones.Controls.Add(btnGuardar);
        pnlBotones.Controls.Add(btnCopiar);
        pnlBotones.Dock = DockStyle.Bottom;
        pnlBotones.FlowDirection = FlowDirection.RightToLeft;
        pnlBotones.Location = new Point(0, 530);
        pnlBotones.Name = "pnlBotones";
        pnlBotones.Padding = new Padding(8, 6, 8, 8);
        pnlBotones.Size = new Size(860, 60);
        pnlBotones.TabIndex = 5;
        //
        // btnCancelar
        //
        btnCancelar.DialogResult = DialogResult.Cancel;
        btnCancelar.Location = new Point(738, 9);
        btnCancelar.Name = "btnCancelar";
        btnCancelar.Size = new Size(106, 40);
        btnCancelar.TabIndex = 2;
        btnCancelar.Text = "Cancelar";
        //
        // btnGuardar
        //
        btnGuardar.Location = new Point(626, 9);
        btnGuardar.Name = "btnGuardar";
        btnGuardar.Size = new Size(106, 40);
        btnGuardar.TabIndex = 1;
        btnGuardar.Text = "Guardar";
        btnGuardar.Click += btnGuardar_Click;
        //
        // btnCopiar
        //
        btnCopiar.Location = new Point(416, 9);
        btnCopiar.Name = "btnCopiar";
        btnCopiar.Size = new Size(204, 40);
        btnCopiar.TabIndex = 0;
        btnCopiar.Text = "Copiar de una caja a otra…";
        btnCopiar.Click += btnCopiar_Click;
        //
        // FrmPuntoForzadoArticulos
        //
        CancelButton = btnCancelar;
        ClientSize = new Size(860, 590);
        Controls.Add(gridArticulos);
        Controls.Add(chkSoloForzados);
        Controls.Add(lblExplica);
        Controls.Add(lblTitulo);
        Controls.Add(lblResumen);
        Controls.Add(pnlBotones);
        MinimizeBox = false;
        MinimumSize = new Size(520, 440);
        Name = "FrmPuntoForzadoArticulos";
        StartPosition = FormStartPosition.CenterParent;
        Text = "Artículos forzados a un punto de impresión";
        Load += FrmPuntoForzadoArticulos_Load;
        ((System.ComponentModel.ISupportInitialize)gridArticulos).EndInit();
        ((System.ComponentModel.ISupportInitialize)viewArticulos).EndInit();
        ((System.ComponentModel.ISupportInitialize)chkSoloForzados.Properties).EndInit();
        pnlBotones.ResumeLayout(false);
        ResumeLayout(false);
        PerformLayout();
    }
}
