using System.Data;
using DevExpress.Data;
using DevExpress.XtraEditors;
using DevExpress.XtraGrid;
using DevExpress.XtraGrid.Columns;
using DevExpress.XtraGrid.Views.Grid;
using IxriZo.Helpers;
using LibArt = IxriZo.Core.Articulos;

namespace IxriZo.Articulos;

/// <summary>
/// <b>Buscador genérico de artículos</b>: una ventana en dos partes (campo de texto + lista filtrada)
/// que busca como escribes en clave, nombre, descripción y código de barras.
///
/// <para>Flujo del usuario: escribe en el cuadro superior, la lista se acota sola mientras escribe;
/// con <b>↓</b> baja a la lista y con <b>Enter</b> o doble clic se elige.
/// Es modal: devuelve el artículo o <c>null</c>.</para>
/// </summary>
public static class SelectorArticulos
{
    /// <summary>Qué artículos se pueden elegir en ese punto.</summary>
    public enum Ambito
    {
        /// <summary>Todos los artículos activos.</summary>
        Todos,
        /// <summary>Solo los que se elaboran (<c>EsCompuesto=1</c>).</summary>
        SoloCompuestos,
        /// <summary>
        /// Solo los productos terminados: marcados como «Es compuesto» y «Es producto terminado».
        /// Sin esas columnas no hay ninguno.
        /// </summary>
        SoloProductosTerminados,
        /// <summary>Excluye los marcados como insumo.</summary>
        SinInsumos,
        /// <summary>Lo que se puede comprar: todo menos lo marcado como descontinuado.</summary>
        Compra,
    }

    /// <summary>Atajo de teclado que abre el buscador: Ctrl+B.</summary>
    public static bool EsAtajo(KeyEventArgs e)
        => e.Control && e.KeyCode == Keys.B;

    /// <summary>
    /// Devuelve el artículo elegido, o <c>null</c> si se canceló.
    /// <paramref name="textoInicial"/> prellena la búsqueda.
    /// </summary>
    public static ArticuloRef? Mostrar(IWin32Window? owner, string textoInicial = "",
        Ambito ambito = Ambito.Todos)
        => Mostrar(owner, textoInicial, ambito, null, null);

    /// <summary>
    /// Igual que la llamada de arriba, pero acotando la lista a artículos de ciertas categorías.
    ///
    /// <para><paramref name="leyendaFiltro"/> le sale al usuario en el título y en el aviso
    /// cuando no hay nada que elegir.</para>
    /// </summary>
    public static ArticuloRef? Mostrar(IWin32Window? owner, string textoInicial, Ambito ambito,
        IReadOnlyCollection<int>? soloCategorias, string? leyendaFiltro)
    {
        // An empty category list counts as no restriction, so the dialog then shows every article
        // in the scope.
        var acotar = soloCategorias is { Count: > 0 };

        DataTable dt;
        try { dt = Cargar(ambito, acotar ? soloCategorias : null); }
        catch (Exception ex)
        {
            XtraMessageBox.Show("No fue posible cargar los artículos: " + ex.Message, "Buscar artículo",
                MessageBoxButtons.OK, MessageBoxIcon.Error);
            // Load failures are reported here and return null like a cancel, so callers never see
            // the exception.
            return null;
        }

        // Quien no tiene permiso de ver costos no recibe la columna.
        if (dt.Columns.Contains("Costo") && !Inventario.CostosVisibles.Permitido())
            dt.Columns.Remove("Costo");
        // The empty check runs after the cost column is dropped; removing a column never changes
        // the row count.
        if (dt.Rows.Count == 0)
        {
            XtraMessageBox.Show(
                acotar
                    ? $"Ningún artículo activo pertenece a {leyendaFiltro ?? "las categorías permitidas"}.\n\n" +
                      "Revise la Categoría en la ficha de cada artículo."
                    : ambito == Ambito.SoloProductosTerminados
                        ? "Todavía no hay ningún producto terminado.\n\n" +
                          "En la ficha del artículo que se elabora, marque «Es compuesto» y " +
                          "«Es producto terminado», y capture en la pestaña Componentes los insumos que lleva cada pieza."
                        : "No hay artículos para buscar.",
                "Buscar artículo", MessageBoxButtons.OK, MessageBoxIcon.Information);
            // Returning before the form is built means an empty scope never opens an empty dialog.
            return null;
        }

        using var popup = new XtraForm
        {
            Text = acotar && !string.IsNullOrWhiteSpace(leyendaFiltro)
                ? $"Buscar artículo de {leyendaFiltro} — escriba para filtrar"
                : "Buscar artículo — escriba para filtrar (clave, código, nombre o descripción)",
            Width = 840,
            Height = 540,
            StartPosition = FormStartPosition.CenterParent,
            MinimizeBox = false, MaximizeBox = false
        };

        var txt = new TextEdit { Dock = DockStyle.Top, Height = 26, Text = textoInicial ?? "" };
        txt.Properties.NullValuePrompt = "Escriba clave, código, nombre o descripción…";
        txt.Properties.NullValuePromptShowForEmptyValue = true;

        var gc = new GridControl { Dock = DockStyle.Fill };
        var gv = new GridView();
        gc.MainView = gv;
        gv.GridControl = gc;
        gv.OptionsBehavior.Editable = false;
        gv.OptionsView.ShowGroupPanel = false;
        gv.OptionsSelection.MultiSelect = false;
        gv.FocusRectStyle = DrawFocusRectStyle.RowFullFocus;

        // The grid is bound to a DataView, not the table, so that RowFilter can narrow the rows
        // without touching the loaded data.
        var vista = new DataView(dt);
        gc.DataSource = vista;
        // ForceInitialize creates the columns now, so the caption and visibility tweaks below find
        // them by name.
        gc.ForceInitialize();

        // Each column is checked before it is used because Cargar always selects these names, but
        // the cost column may already have been removed.
        if (gv.Columns["IdArticulo"] is GridColumn)
            gv.Columns["IdArticulo"].Visible = false;
        if (gv.Columns["CodigoBarras"] is GridColumn)
            gv.Columns["CodigoBarras"].Caption = "Código";
        if (gv.Columns["Descripcion"] is GridColumn)
        {
            gv.Columns["Descripcion"].Caption = "Descripción";
            // Solo se ve la descripción si hay alguna con contenido; se sigue buscando en ella.
            gv.Columns["Descripcion"].Visible = HayDescripciones(dt);
        }
        if (gv.Columns["Costo"] is GridColumn)
        {
            gv.Columns["Costo"].DisplayFormat.FormatType = DevExpress.Utils.FormatType.Numeric;
            gv.Columns["Costo"].DisplayFormat.FormatString = "n2";
        }

        var btnSel = new SimpleButton { Text = "Seleccionar (Enter)", Dock = DockStyle.Bottom, Height = 32 };
        // The button closes the dialog with OK, and the selection is then read from the focused
        // row like Enter.
        btnSel.DialogResult = DialogResult.OK;

        // Todo cambio del texto (teclear, pegar, borrar) acota la lista.
        void Refiltrar()
        {
            // The filter searches Descripcion even while that column is hidden, so typed text can
            // match a hidden description.
            vista.RowFilter = IxriZo.Core.Datos.TextoBusqueda.FiltroRowFilterContiene(txt.Text.Trim(), "Clave", "Nombre", "Descripcion", "CodigoBarras");
            EncabezarPrimerRenglon();
        }

        // Tras cada filtrado el renglón enfocado vuelve al primero visible.
        void EncabezarPrimerRenglon()
        {
            // With no visible rows there is nothing to focus, and a negative handle would be
            // invalid.
            if (gv.RowCount <= 0) return;
            var primerVisible = gv.GetVisibleRowHandle(0);
            // GetVisibleRowHandle returns a negative value for group rows; in that case it falls
            // back to data row 0.
            gv.FocusedRowHandle = primerVisible >= 0 ? primerVisible : 0;
        }
        txt.EditValueChanged += (_, _) => Refiltrar();
        // Sorting or filtering from the grid itself also changes the row count, so the focus
        // resets there too.
        gv.RowCountChanged += (_, _) => EncabezarPrimerRenglon();

        // Enter sobre la caja elige el artículo enfocado sin pasar por la lista; ↓ baja a la lista.
        txt.KeyDown += (s, e) =>
        {
            if (e.KeyCode == Keys.Enter)
            {
                // With no matches, Enter is swallowed and the dialog stays open instead of closing
                // with nothing selected.
                if (gv.RowCount > 0)
                {
                    popup.DialogResult = DialogResult.OK;
                    popup.Close();
                }
                // SuppressKeyPress stops the Enter from also reaching the form's default handling.
                e.Handled = true; e.SuppressKeyPress = true;
            }
            else if (e.KeyCode == Keys.Down && gv.RowCount > 0)
            {
                gv.Focus();
                // Down always lands on the first row, not on the row that was focused before.
                gv.FocusedRowHandle = 0;
                e.Handled = true;
            }
        };

        gv.DoubleClick += (s, e) =>
        {
            if (gv.RowCount > 0)
            {
                popup.DialogResult = DialogResult.OK;
                popup.Close();
            }
        };
        gv.KeyDown += (s, e) =>
        {
            if (e.KeyCode == Keys.Enter && gv.RowCount > 0)
            {
                popup.DialogResult = DialogResult.OK;
                popup.Close();
                e.Handled = true;
            }
        };

        popup.Controls.Add(gc);
        popup.Controls.Add(txt);
        popup.Controls.Add(btnSel);

        popup.Shown += (s, e) =>
        {
            txt.Focus();
            // Con texto inicial, se filtra ya con el grid visible.
            if (!string.IsNullOrEmpty(txt.Text)) Refiltrar();
        };

        // Any close other than OK, including the window's X button, returns null.
        if (popup.ShowDialog(owner) != DialogResult.OK) return null;

        // If no row has focus, the first visible row is used, so OK with matches always yields an
        // article.
        var seleccionada = gv.GetFocusedRow() as DataRowView
            ?? (gv.RowCount > 0
                && gv.GetVisibleRowHandle(0) is var pv ? gv.GetRow(pv >= 0 ? pv : 0) as DataRowView
                : null);
        // This still returns null when the filter left nothing visible, for example after clicking
        // the button.
        if (seleccionada == null) return null;

        var row = seleccionada.Row;
        return new ArticuloRef
        {
            IdArticulo = Convert.ToInt32(row["IdArticulo"]),
            Clave      = row["Clave"]?.ToString() ?? "",
            Nombre     = row["Nombre"]?.ToString() ?? "",
            // La descripción viaja junto con el nombre.
            Descripcion = row.Table.Columns.Contains("Descripcion") ? (row["Descripcion"]?.ToString() ?? "") : "",
            CodigoBarras = row["CodigoBarras"]?.ToString() ?? "",
            Costo = row.Table.Columns.Contains("Costo")
                   && row["Costo"] != DBNull.Value
                ? Convert.ToDecimal(row["Costo"]) : 0m
        };
    }

    /// <summary>¿Hay algún artículo con descripción capturada?</summary>
    private static bool HayDescripciones(DataTable dt)
    {
        if (!dt.Columns.Contains("Descripcion")) return false;
        foreach (DataRow r in dt.Rows)
            if (!string.IsNullOrWhiteSpace(r["Descripcion"]?.ToString())) return true;
        return false;
    }

    /// <summary>
    /// Los artículos a ofrecer, en un DataTable ordenado por nombre.
    ///
    /// <para>Un DataTable y no una lista de registros: el buscador es un grid filtrable con
    /// <c>RowFilter</c>, y ese motor trabaja sobre tablas de datos.</para>
    ///
    /// <para><paramref name="soloCategorias"/>, cuando viene, acota la lista a esas categorías y
    /// nada más.</para>
    /// </summary>
    internal static DataTable Cargar(Ambito ambito, IReadOnlyCollection<int>? soloCategorias = null)
    {
        // One connection serves every column probe and the final query, and it is disposed on
        // return.
        using var cnn = SqlConnectionFactory.OpenNew("Cargar");

        // El ámbito se decide por las columnas que existan (instalaciones sin migrar no tienen
        // EsCompuesto/EsInsumo): sin la columna, todo es elegible.
        var ambitoSql = "";
        if (ambito == Ambito.SoloCompuestos && ColExiste(cnn, "Articulos", "EsCompuesto"))
            ambitoSql = " AND ISNULL(a.EsCompuesto,0) = 1";
        else if (ambito == Ambito.SinInsumos && ColExiste(cnn, "Articulos", "EsInsumo"))
            ambitoSql = " AND ISNULL(a.EsInsumo,0) = 0";
        else if (ambito == Ambito.SoloProductosTerminados)
            ambitoSql = (ColExiste(cnn, "Articulos", "EsCompuesto") ? " AND ISNULL(a.EsCompuesto,0) = 1" : " AND 1 = 0")
                      + (ColExiste(cnn, "Articulos", "EsProductoTerminado") ? " AND ISNULL(a.EsProductoTerminado,0) = 1" : " AND 1 = 0");

        using var cmd = new Microsoft.Data.SqlClient.SqlCommand { Connection = cnn };
        // Category ids go in as one parameter each (@cat0, @cat1, …) rather than as text; without
        // an IdCategoria column the category filter is silently ignored.
        if (soloCategorias is { Count: > 0 } && ColExiste(cnn, "Articulos", "IdCategoria"))
        {
            var pars = new List<string>();
            var i = 0;
            foreach (var cat in soloCategorias)
            {
                // For example, three categories give "IN (@cat0,@cat1,@cat2)".
                var p = "@cat" + i++;
                pars.Add(p);
                cmd.Parameters.Add(p, SqlDbType.Int).Value = cat;
            }
            ambitoSql += " AND a.IdCategoria IN (" + string.Join(",", pars) + ")";
        }

        // La baja lógica se respeta siempre.
        if (ColExiste(cnn, "Articulos", "EnBaja"))
            ambitoSql += " AND ISNULL(a.EnBaja,0) = 0";

        // Compra: lo descontinuado ya no se surte.
        if (ambito == Ambito.Compra && ColExiste(cnn, "Articulos", "Descontinuado"))
            ambitoSql += " AND ISNULL(a.Descontinuado,0) = 0";

        var tieneBarras = ColExiste(cnn, "Articulos", "CodigoBarras");
        var tieneCosto = ColExiste(cnn, "Articulos", "Costo");
        var tieneDesc = ColExiste(cnn, "Articulos", "Descripcion");
        // Missing optional columns are selected as constants, so the result always has the same
        // six columns for the grid and ArticuloRef.
        var selBarras = tieneBarras ? "ISNULL(a.CodigoBarras,'')" : "''";
        var selCosto = tieneCosto ? "ISNULL(a.Costo,0)" : "0";
        var selDesc = tieneDesc ? "ISNULL(a.Descripcion,'')" : "''";

        // Sin nombre capturado, el artículo se lista por su descripción.
        var sql = $@"
                SELECT a.IdArticulo,
                       ISNULL(a.Clave,'') AS Clave,
                       ISNULL(NULLIF(a.Nombre,''), {selDesc}) AS Nombre,
                       {selDesc}  AS Descripcion,
                       {selBarras}    AS CodigoBarras,
                       {selCosto} AS Costo
                FROM dbo.Articulos a
                WHERE ISNULL(a.Activo,1) = 1{ambitoSql}
                ORDER BY Nombre";
        cmd.CommandText = sql;
        var dt = new DataTable();
        // The adapter opens no new connection; it reuses the open one and leaves it open.
        new Microsoft.Data.SqlClient.SqlDataAdapter(cmd).Fill(dt);
        return dt;
    }

    private static bool ColExiste(Microsoft.Data.SqlClient.SqlConnection cnn, string tabla, string columna)
    {
        // COL_LENGTH returns NULL when the table or column does not exist, so a missing table also
        // reads as false.
        using var cmd = new Microsoft.Data.SqlClient.SqlCommand("SELECT CASE WHEN COL_LENGTH(@t,@c) IS NULL THEN 0 ELSE 1 END", cnn);
        // The schema is fixed to dbo, which matches the FROM clause in Cargar.
        cmd.Parameters.AddWithValue("@t", "dbo." + tabla);
        cmd.Parameters.AddWithValue("@c", columna);
        return Convert.ToInt32(cmd.ExecuteScalar() ?? 0) == 1;
    }

    /// <summary>Identifica el artículo elegido en el buscador.</summary>
    public sealed class ArticuloRef
    {
        public string Clave        { get; init; } = "";
        public string Nombre       { get; init; } = "";
        /// <summary>Descripción del artículo (puede ir vacía).</summary>
        public string Descripcion  { get; init; } = "";
        public string CodigoBarras { get; init; } = "";
        public int    IdArticulo   { get; init; }
        public decimal Costo       { get; init; }
    }
}

/// <summary>
/// Si el texto del artículo prefiere la <b>Descripción</b> al nombre, según la configuración
/// <c>POS_TEXTO_DESCRIPCION</c>. Se lee una vez y se guarda en caché.
/// </summary>
public static class TextoArticuloConfig
{
    private static readonly object _lock = new();
    private static bool? _cache;

    public static bool PrefiereDescripcion
    {
        get
        {
            // The lock keeps concurrent first reads from both hitting the configuration.
            lock (_lock)
            {
                if (_cache.HasValue) return _cache.Value;
                // If reading the setting fails, the default is false (prefer the name), and that
                // fallback is cached until Refrescar.
                var v = false;
                try
                {
                    v = LibArt.TextoArticulo.PrefiereDescripcion(
                        new Configuracion.ConfigService().Get("POS_TEXTO_DESCRIPCION"));
                }
                catch (Exception ex) { AppLogger.Debug("[TextoArticuloConfig] " + ex.Message); }
                _cache = v;
                return v;
            }
        }
    }

    /// <summary>Después de cambiar la política en la pantalla, elimina el caché.</summary>
    public static void Refrescar()
    {
        lock (_lock)
            _cache = null;
    }

    /// <summary>
    /// Expresión SQL que da el texto del artículo con la política aplicada.
    /// Se re-evalúa en cada llamada.
    /// </summary>
    public static string ExpresionSql(string prefijo = "")
        => LibArt.TextoArticulo.ExpresionSql(PrefiereDescripcion, prefijo);
}
