using DevExpress.Drawing;
using DevExpress.XtraCharts;
using DevExpress.XtraEditors;
using DevExpress.XtraGrid;
using DevExpress.XtraGrid.Columns;
using DevExpress.XtraGrid.Views.Grid;
using IxriZo.Configuracion;
using IxriZo.Core.Reportes;
using IxriZo.Helpers;
using IxriZo.Consultas.Estadisticas;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Windows.Forms;

namespace IxriZo.Consultas;

/// <summary>
/// «Graficar» del menú de cada consulta. No son gráficas hechas a mano:
/// agarra la grilla tal como la dejó el cajero —columnas, orden, filtros— y le
/// pregunta dos cosas, *qué* cantidad medir y *por qué* agruparla; la gráfica sale
/// de ahí.
///
/// <para>Opera sobre la grilla misma, sin volver a consultar la base ni importar
/// nada de <c>frmConsulta*</c>. Por construcción no puede reescribir la consulta:
/// las filas se leen en el orden actual y con los filtros del cajero.</para>
///
/// <para>El panel se coloca dentro del padre de la grilla y la grilla se
/// recoloca en su otra mitad. Se leen las filas de datos que la grilla muestra,
/// hasta un tope de renglones.</para>
/// </summary>
internal static class GraficaConsultaUi
{
    // Tope de renglones que se recorren para agrupar. Por encima se recorta y
    // el pie de la gráfica lo avisa.
    private const int TopeRenglones = 50000;

    /// <summary>
    /// One open chart per form at most. The entry here is what makes Alternar close instead of
    /// open, and it holds everything Cerrar needs to put the grid back.
    /// </summary>
    private static readonly Dictionary<Form, Estado> Abiertos = new();

    /// <summary>
    /// The FormClosed handler is kept per form so Cerrar can unsubscribe exactly the delegate that
    /// Abrir attached. A new lambda would not compare equal and would stay hooked.
    /// </summary>
    private static readonly Dictionary<Form, FormClosedEventHandler> Handlers = new();

    private sealed class Estado
    {
        public required SplitContainerControl Split { get; init; }
        public required GridControl Grid { get; init; }
        public required Control PadreOriginal { get; init; }
        public required int IndiceOriginal { get; init; }
        public required DockStyle DockOriginal { get; init; }
        public required AnchorStyles AnchorOriginal { get; init; }
        public required Rectangle BoundsOriginal { get; init; }
        public required PanelGrafica Panel { get; init; }
    }

    public static bool EstaAbierto(Form form) => form != null && Abiertos.ContainsKey(form);

    /// <summary>
    /// Monta o desmonta la gráfica del formulario. Si entra, la grilla todavía no
    /// se ha llenado: el panel escucha por su cuenta.
    /// </summary>
    public static void Alternar(Form form, GridView gridView)
    {
        try
        {
            // A disposed form, or a view with no GridControl, has nothing to rearrange. The call
            // is ignored without any message.
            if (form == null || form.IsDisposed || gridView?.GridControl == null) return;

            if (Abiertos.TryGetValue(form, out var abierto))
            {
                // Toggle: a second call on the same form undoes the layout, whether it comes from
                // the menu or from the panel's own Cerrar button.
                Cerrar(form, abierto);
                return;
            }

            var columnas = ColumnasGraficables(gridView);
            // A non-null reason means the columns can't produce any chart. The user sees the
            // reason and nothing in the layout is touched.
            var motivo = GraficaResultados.MotivoSiNoSePuede(columnas);
            if (motivo != null)
            {
                XtraMessageBox.Show(motivo, "Graficar", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            Abrir(form, gridView, columnas);
        }
        catch (Exception ex)
        {
            AppLogger.Debug("[GraficaConsultaUi] Alternar: " + ex.Message);
            XtraMessageBox.Show("No fue posible abrir la gráfica de esta consulta.",
                "Graficar", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }

    //  Las columnas visibles, en su orden de izquierda a derecha, con su título
    //  *actual*: si el cajero renombró «SKU Única» por «Renglones», la gráfica ofrece
    //  «Renglones».

    private static IReadOnlyList<ColumnaGrafica> ColumnasGraficables(GridView gridView)
    {
        var crudas = new List<(string Nombre, string Titulo, Type Tipo)>();
        foreach (GridColumn columna in gridView.VisibleColumns)
        {
            // FieldName comes first and Name is the fallback. LeerFilas resolves columns in the
            // same order, so the two lookups must stay in step. Columns with neither are left out.
            var nombre = string.IsNullOrWhiteSpace(columna.FieldName) ? columna.Name : columna.FieldName;
            if (!string.IsNullOrWhiteSpace(nombre))
                crudas.Add((nombre, columna.Caption, columna.ColumnType));
        }
        return GraficaResultados.Clasificar(crudas);
    }

    //  Grilla y panel en un mismo SplitContainerControl, que funciona en
    //  cualquier formulario sin que este toque ni un solo diseñador.

    private static void Abrir(Form form, GridView gridView, IReadOnlyList<ColumnaGrafica> columnas)
    {
        var grid = gridView.GridControl;
        var padre = grid.Parent;
        // A grid with no parent has no place to host the split, so the chart silently does not
        // open.
        if (padre == null) return;
        // The grid's child index, dock, anchor and bounds are captured before anything moves. The
        // split takes over that exact slot, and Cerrar restores it. Docking order depends on the
        // child index.
        var indice = padre.Controls.GetChildIndex(grid);
        var dock = grid.Dock;
        var anchor = grid.Anchor;
        var bounds = grid.Bounds;

        var split = new SplitContainerControl
        {
            Horizontal = false,   // la vertical, como la clasificación (barra arriba, grilla abajo)
            Dock = dock,
            Anchor = anchor,
            Bounds = bounds,
            // La mitad de arriba es la de los resultados, que es la que se quiere
            // completa la mayor parte del tiempo: el panel entra en la de abajo.
            SplitterPosition = Math.Max(160, bounds.Height * 55 / 100),
            FixedPanel = SplitFixedPanel.Panel2
        };

        var panel = new PanelGrafica(gridView, columnas) { Dock = DockStyle.Fill };

        // Layout is suspended so the parent never lays out the half-built state, such as the split
        // added while the grid is still a sibling.
        padre.SuspendLayout();
        try
        {
            padre.Controls.Add(split);
            // The index is set right after Add, which appends at the end. Without it the split
            // would dock in a different order than the grid it replaces.
            padre.Controls.SetChildIndex(split, indice);
            split.Panel1.Controls.Add(grid);
            grid.Dock = DockStyle.Fill;
            // Under Fill the anchor has no effect. It is reset here, and the original value is
            // restored from Estado on close.
            grid.Anchor = AnchorStyles.Top | AnchorStyles.Left;
            split.Panel2.Controls.Add(panel);
        }
        finally
        {
            padre.ResumeLayout(true);
        }

        Abiertos[form] = new Estado
        {
            Split = split,
            Grid = grid,
            PadreOriginal = padre,
            IndiceOriginal = indice,
            DockOriginal = dock,
            AnchorOriginal = anchor,
            BoundsOriginal = bounds,
            Panel = panel
        };

        // The close button goes through Alternar rather than Cerrar directly, so the lookup in
        // Abiertos decides. After the state is removed, a stray call would open a new chart
        // instead.
        panel.Cerrar += (_, __) => Alternar(form, gridView);

        // If the form closes with the chart still open, both dictionaries drop it. Otherwise they
        // would keep the disposed form and its controls reachable.
        FormClosedEventHandler handler = (_, __) =>
        {
            Abiertos.Remove(form);
            Handlers.Remove(form);
        };
        form.FormClosed += handler;
        Handlers[form] = handler;

        // The first draw usually happens before the grid has rows. It shows a message, and
        // RowCountChanged redraws once the result arrives.
        panel.Redibujar();
    }

    private static void Cerrar(Form form, Estado est)
    {
        // State is dropped before the layout is restored, so even if the parent is already gone
        // the form no longer counts as open.
        Abiertos.Remove(form);
        if (Handlers.Remove(form, out var handler) && handler != null)
            form.FormClosed -= handler;

        var padre = est.PadreOriginal;
        // With the parent disposed there is no layout to restore. The split is left to be disposed
        // along with it.
        if (padre == null || padre.IsDisposed) return;

        padre.SuspendLayout();
        try
        {
            est.Split.Panel1.Controls.Remove(est.Grid);
            padre.Controls.Add(est.Grid);
            est.Grid.Dock = est.DockOriginal;
            est.Grid.Anchor = est.AnchorOriginal;
            // Bounds only matter for an undocked grid. Docked grids take their size from the dock.
            if (est.DockOriginal == DockStyle.None)
                est.Grid.Bounds = est.BoundsOriginal;
            // Add appended the grid at the end. The original index is reapplied before the split
            // is removed, so the docking order matches what it was before opening.
            padre.Controls.SetChildIndex(est.Grid, est.IndiceOriginal);

            padre.Controls.Remove(est.Split);
            est.Split.Dispose();   // el panel de la gráfica cuelga de él
        }
        finally
        {
            padre.ResumeLayout(true);
        }
    }

    /// <summary>
    /// Panel de la gráfica: qué medir, por qué agruparlo y cómo presentarlo, con
    /// exportar, imprimir y enviar por correo *sin traer nada nuevo* — los tres
    /// reutilizan el exportador de las consultas y los ajustes SMTP con que el
    /// cajero ya envía el reporte.
    /// </summary>
    private sealed class PanelGrafica : PanelControl
    {
        private readonly GridView _gridView;
        private readonly IReadOnlyList<ColumnaGrafica> _columnas;
        /// <summary>
        /// True while the combos are being repopulated. SelectedIndexChanged then fires several
        /// times, and Redibujar ignores every call until the choice is final.
        /// </summary>
        private bool _armando;

        private readonly ComboBoxEdit _cmbCategoria = new();
        private readonly ComboBoxEdit _cmbValor = new();
        private readonly ComboBoxEdit _cmbTipo = new();
        private readonly ChartControl _chart = new();
        private readonly LabelControl _pie = new();

        public event EventHandler? Cerrar;

        public PanelGrafica(GridView gridView, IReadOnlyList<ColumnaGrafica> columnas)
        {
            _gridView = gridView;
            _columnas = columnas;
            BorderStyle = DevExpress.XtraEditors.Controls.BorderStyles.NoBorder;

            var barra = new PanelControl
            {
                Dock = DockStyle.Top,
                Height = 38,
                BorderStyle = DevExpress.XtraEditors.Controls.BorderStyles.NoBorder
            };

            // El eje del *valor* ofrece solo lo que se puede sumar o promediar.
            var candidatosCategoria = columnas.Where(c => c.Papel == PapelColumna.Categoria).ToList();
            var candidatosValor = columnas.Where(c => c.Papel == PapelColumna.Valor).ToList();
            ArmarCombo(_cmbCategoria, candidatosCategoria, 200);
            ArmarCombo(_cmbValor, candidatosValor, 200);

            _cmbTipo.Properties.TextEditStyle = DevExpress.XtraEditors.Controls.TextEditStyles.DisableTextEditor;
            _cmbTipo.Width = 120;

            var btnImprimir = new SimpleButton { Text = "Imprimir", Width = 90, Height = 26 };
            var btnGuardar = new SimpleButton { Text = "Guardar…", Width = 90, Height = 26 };
            var btnEnviar = new SimpleButton { Text = "Enviar", Width = 80, Height = 26 };
            var btnCerrar = new SimpleButton { Text = "Cerrar", Width = 80, Height = 26 };

            var x = 6;
            void Pon(Control c, string? etiqueta = null)
            {
                if (etiqueta != null)
                {
                    var lbl = new LabelControl
                    {
                        Text = etiqueta,
                        Location = new Point(x, 10),
                        AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.Default
                    };
                    barra.Controls.Add(lbl);
                    // Each label pushes x by its own width plus 4 px, and each control by its
                    // width plus 10 px, so the bar lays itself out left to right in the order of
                    // the Pon calls.
                    x += lbl.PreferredSize.Width + 4;
                }
                c.Location = new Point(x, 6);
                barra.Controls.Add(c);
                x += c.Width + 10;
            }

            Pon(_cmbValor, "Medir:");
            Pon(_cmbCategoria, "por:");
            Pon(_cmbTipo, "como:");
            Pon(btnImprimir);
            Pon(btnGuardar);
            Pon(btnEnviar);
            Pon(btnCerrar);

            _pie.Dock = DockStyle.Bottom;
            _pie.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.Horizontal;
            _pie.Height = 22;
            _pie.Appearance.TextOptions.VAlignment = DevExpress.Utils.VertAlignment.Center;
            _pie.Padding = new Padding(6, 0, 6, 0);

            _chart.Dock = DockStyle.Fill;
            _chart.Legend.Visibility = DevExpress.Utils.DefaultBoolean.False;

            // The chart is added first and the bar last. WinForms docks in reverse order, so the
            // top bar and the footer take their space first and the Fill chart gets what remains.
            Controls.Add(_chart);
            Controls.Add(_pie);
            Controls.Add(barra);

            // La gráfica vuelve a nacer en cuanto la grilla cambia: llegó el resultado,
            // se re‑ordenó, se filtró o se borró.
            EventHandler alCambiarFilas = (_, __) => Redibujar();
            // A new DataSource can bring other columns, so the combos are rebuilt before
            // redrawing.
            EventHandler alCambiarOrigen = (_, __) => { ReArmarValores(); Redibujar(); };
            gridView.RowCountChanged += alCambiarFilas;
            gridView.DataSourceChanged += alCambiarOrigen;
            gridView.ColumnFilterChanged += alCambiarFilas;
            Disposed += (_, __) =>
            {
                gridView.RowCountChanged -= alCambiarFilas;
                gridView.DataSourceChanged -= alCambiarOrigen;
                gridView.ColumnFilterChanged -= alCambiarFilas;
            };

            // Changing the category re-suggests the type, which replaces a type the user chose
            // earlier.
            _cmbCategoria.SelectedIndexChanged += (_, __) => { SugerirTipo(); Redibujar(); };
            _cmbValor.SelectedIndexChanged += (_, __) => Redibujar();
            _cmbTipo.SelectedIndexChanged += (_, __) => Redibujar();

            btnCerrar.Click += (_, __) => Cerrar?.Invoke(this, EventArgs.Empty);
            btnImprimir.Click += (_, __) => Imprimir();
            btnGuardar.Click += (_, __) => Guardar();
            btnEnviar.Click += (_, __) => Enviar();

            SugerirTipo();
        }

        private void ArmarCombo(ComboBoxEdit cmb, IReadOnlyList<ColumnaGrafica> cols, int ancho)
        {
            cmb.Properties.TextEditStyle = DevExpress.XtraEditors.Controls.TextEditStyles.DisableTextEditor;
            cmb.Width = ancho;
            cmb.Properties.Items.Clear();
            foreach (var columna in cols)
                cmb.Properties.Items.Add(columna.Titulo);
            cmb.Tag = cols;
            // With no candidates the index stays at -1. Sel then returns null and Redibujar shows
            // the "Elija…" message.
            if (cols.Count > 0) cmb.SelectedIndex = 0;
        }

        /// <summary>
        /// Repobla los combos cuando la grilla recibe un DataSource nuevo, y
        /// re‑elige por nombre para no cambiar la selección del cajero cuando el
        /// DataSource vuelve a llegar.
        /// </summary>
        private void ReArmarValores()
        {
            try
            {
                var valorActual = (Sel(_cmbValor))?.Nombre;
                var categoriaActual = (Sel(_cmbCategoria))?.Nombre;

                var nuevasColumnas = ColumnasGraficables(_gridView);
                // If the new source yields no columns, the old combos are kept as they were rather
                // than emptied.
                if (nuevasColumnas.Count == 0) return;

                _armando = true;
                try
                {
                    ArmarCombo(_cmbCategoria,
                        nuevasColumnas.Where(c => c.Papel == PapelColumna.Categoria).ToList(),
                        _cmbCategoria.Width);
                    ArmarCombo(_cmbValor,
                        nuevasColumnas.Where(c => c.Papel == PapelColumna.Valor).ToList(),
                        _cmbValor.Width);
                    // Matching is by column name, ignoring case. If the earlier choice no longer
                    // exists, index 0 set by ArmarCombo stays.
                    Reelegir(_cmbCategoria, categoriaActual);
                    Reelegir(_cmbValor, valorActual);
                }
                finally { _armando = false; }
            }
            catch (Exception ex)
            {
                AppLogger.Debug("[GraficaConsultaUi] ReArmarValores: " + ex.Message);
            }
        }

        private static void Reelegir(ComboBoxEdit cmb, string? nombre)
        {
            if (nombre == null) return;
            if (cmb.Tag is not IReadOnlyList<ColumnaGrafica> columnas) return;
            var i = -1;
            for (var k = 0; k < columnas.Count; k++)
                if (string.Equals(columnas[k].Nombre, nombre, StringComparison.OrdinalIgnoreCase))
                { i = k; break; }
            if (i >= 0) cmb.SelectedIndex = i;
        }

        private ColumnaGrafica? Sel(ComboBoxEdit cmb)
        {
            if (cmb.Tag is not IReadOnlyList<ColumnaGrafica> cols) return null;
            var i = cmb.SelectedIndex;
            // Any index outside the stored list, including -1, counts as no selection.
            return i < 0 || i >= cols.Count ? null : cols[i];
        }

        /// <summary>
        /// Sugiere el tipo de gráfica según la categoría elegida: el combo se
        /// remarca nada más, y lo que el cajero elija luego se respeta.
        /// </summary>
        private void SugerirTipo()
        {
            _armando = true;
            try
            {
                var categoria = Sel(_cmbCategoria);
                _cmbTipo.Properties.Items.Clear();
                _cmbTipo.Properties.Items.AddRange(new object[] { "Barras", "Línea", "Pastel" });
                var sugerido = GraficaResultados.TipoSugerido(categoria?.Naturaleza ?? NaturalezaDato.Texto);
                // Only line or bars are ever suggested, never pie. Index 1 must match "Línea" in
                // the AddRange order above.
                _cmbTipo.SelectedIndex = sugerido == TipoGrafica.Lineas ? 1 : 0;
            }
            finally { _armando = false; }
        }

        /// <summary>
        /// This mapping must follow the item order in SugerirTipo: 0 bars, 1 line, 2 pie. Anything
        /// else falls back to bars.
        /// </summary>
        private TipoGrafica TipoElegido() => _cmbTipo.SelectedIndex switch
        {
            1 => TipoGrafica.Lineas,
            2 => TipoGrafica.Pastel,
            _ => TipoGrafica.Barras
        };

        /// <summary>
        /// Recalcula y pinta. Punto único de entrada de todo lo que cambia la
        /// gráfica; el primer <see cref="GridView.RowCountChanged"/> lo vuelve a
        /// llamar con el resultado ya cargado.
        /// </summary>
        public void Redibujar()
        {
            // Skipped while combos are being rebuilt. The caller redraws once afterwards.
            if (_armando) return;
            try
            {
                var cat = Sel(_cmbCategoria);
                var val = Sel(_cmbValor);
                if (cat == null || val == null)
                {
                    Vaciar("Elija qué medir y por qué agruparlo.");
                    return;
                }

                List<FilaGrafica> filas;
                bool recortado;
                {
                    var anterior = Cursor.Current;
                    // The wait cursor appears only above 2000 rows. The finally block restores the
                    // previous cursor even if reading fails.
                    if (_gridView.DataRowCount > 2000) Cursor.Current = Cursors.WaitCursor;
                    try
                    {
                        (filas, recortado) = LeerFilas(cat, val);
                    }
                    finally
                    {
                        Cursor.Current = anterior;
                    }
                }

                var plan = GraficaResultados.Planear(filas, cat.Naturaleza, val.Promedia, 20);
                if (!plan.SePuede)
                {
                    Vaciar(plan.Motivo ?? "No hay nada que graficar.");
                    return;
                }

                var tipo = TipoElegido();
                var posibles = GraficaResultados.TiposPosibles(plan);
                var aviso = string.Empty;
                // Bars are the fallback because they can show everything the plan allows. The pie
                // is the case the notice names.
                if (!posibles.Contains(tipo))
                {
                    // Se manda a barras, que sí representa todo lo que el plan
                    // deja graficar.
                    aviso = "  ·  El pastel no puede representar estos datos: se muestra en barras.";
                    tipo = TipoGrafica.Barras;
                }
                Pintar(plan, tipo, GraficaResultados.Titulo(val, cat));

                var linea = GraficaResultados.Pie(plan, val.Naturaleza);
                if (recortado)
                    linea += $"  ·  Se leyeron los primeros {TopeRenglones:N0} renglones.";
                _pie.Text = linea + aviso;
            }
            catch (Exception ex)
            {
                // Una excepción no atrapada en un manejador de evento cierra el
                // programa entero; aquí solo debe quedar constancia y un mensaje.
                AppLogger.Debug("[GraficaConsultaUi] Redibujar: " + ex.Message);
                Vaciar("No se pudo dibujar esta gráfica.");
            }
        }

        /// <summary>
        /// Desde el texto que la consulta muestra —así las fechas, el dinero y los
        /// «No Disponible» salen tal como los está mirando quien interpreta los
        /// datos— y el valor <i>verdadero</i>, sin volver a formatearlo.
        /// </summary>
        private (List<FilaGrafica> Filas, bool Recortado) LeerFilas(ColumnaGrafica cat, ColumnaGrafica val)
        {
            var columnaCat = _gridView.Columns.ColumnByFieldName(cat.Nombre) ?? _gridView.Columns[cat.Nombre];
            var columnaVal = _gridView.Columns.ColumnByFieldName(val.Nombre) ?? _gridView.Columns[val.Nombre];
            var filas = new List<FilaGrafica>();
            if (columnaCat == null || columnaVal == null) return (filas, false);

            var total = _gridView.DataRowCount;
            // For example, 60,000 rows: the first 50,000 are read in the grid's current order and
            // the footer says so.
            var recortado = total > TopeRenglones;
            if (recortado) total = TopeRenglones;

            for (var fila = 0; fila < total; fila++)
            {
                // The label is the displayed text, so formats and "No Disponible" match the
                // screen. The raw value goes along as the key, and it is null when the value is
                // not IComparable.
                var etiqueta = _gridView.GetRowCellDisplayText(fila, columnaCat);
                var clave = _gridView.GetRowCellValue(fila, columnaCat);
                var crudo = _gridView.GetRowCellValue(fila, columnaVal);

                decimal? numero = null;
                // A null, DBNull or unconvertible value leaves the number null, but the row is
                // still added so the plan sees it.
                if (crudo != null && crudo != DBNull.Value)
                {
                    // The invariant culture only matters when the raw value is a string, where it
                    // fixes the decimal separator.
                    try { numero = Convert.ToDecimal(crudo, CultureInfo.InvariantCulture); }
                    catch (Exception ex)
                    {
                        AppLogger.Debug("[GraficaConsultaUi] valor: " + ex.Message);
                    }
                }

                filas.Add(new FilaGrafica(etiqueta, clave as IComparable, numero));
            }

            return (filas, recortado);
        }

        private void Pintar(PlanGrafica plan, TipoGrafica tipo, string titulo)
        {
            _chart.Series.Clear();
            _chart.Titles.Clear();

            var vista = tipo switch
            {
                TipoGrafica.Lineas => ViewType.Line,
                TipoGrafica.Pastel => ViewType.Pie,
                _ => ViewType.Bar
            };

            // The qualitative scale keeps each label as a separate category in the plan's order,
            // even when labels look like numbers or dates.
            var serie = new Series(titulo, vista) { ArgumentScaleType = ScaleType.Qualitative };
            foreach (var punto in plan.Puntos)
                serie.Points.Add(new SeriesPoint(punto.Etiqueta, new double[] { (double)punto.Valor }));

            serie.LegendTextPattern = "{A}: {V}";
            _chart.Series.Add(serie);
            _chart.Titles.Add(new ChartTitle { Text = titulo });
            // The legend is only shown for pie charts. Bars and lines already name each point on
            // the X axis.
            _chart.Legend.Visibility = tipo == TipoGrafica.Pastel
                ? DevExpress.Utils.DefaultBoolean.True
                : DevExpress.Utils.DefaultBoolean.False;

            // A pie has no XYDiagram, so axis settings apply only to bars and lines.
            if (_chart.Diagram is XYDiagram diagram)
            {
                // Con muchos renglones, las etiquetas a 0° se encimaban — se
                // empieza inclinado y el propio control desfasa las que aun así
                // chocan, en vez de imprimirlas una sobre otra.
                diagram.AxisX.Label.Angle = plan.Puntos.Count > 8 ? -30 : 0;
                diagram.AxisX.Label.ResolveOverlappingOptions.AllowRotate = true;
                diagram.AxisX.Label.ResolveOverlappingOptions.AllowStagger = true;
            }
        }

        private void Vaciar(string mensaje)
        {
            _chart.Series.Clear();
            _chart.Titles.Clear();
            _pie.Text = mensaje;
        }

        //  Imprimir, guardar y enviar: la vista de impresión del ChartControl y
        //  el exportador de las consultas, que también lleva el correo.

        private void Imprimir()
        {
            try
            {
                // Vaciar clears the series, so an empty chart or an error message blocks printing,
                // saving and sending alike.
                if (_chart.Series.Count == 0)
                {
                    XtraMessageBox.Show("No hay gráfica que imprimir.", "Imprimir", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }
                _chart.ShowPrintPreview();
            }
            catch (Exception ex)
            {
                AppLogger.Debug("[GraficaConsultaUi] Imprimir: " + ex.Message);
                XtraMessageBox.Show("No fue posible abrir la vista previa de la gráfica.",
                    "Imprimir", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        private void Guardar()
        {
            try
            {
                if (_chart.Series.Count == 0)
                {
                    XtraMessageBox.Show("No hay gráfica que guardar.", "Guardar", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }

                using var dlg = new SaveFileDialog
                {
                    Filter = "Imagen PNG (*.png)|*.png|Documento PDF (*.pdf)|*.pdf",
                    FileName = NombreArchivo()
                };
                if (dlg.ShowDialog(FindForm()) != DialogResult.OK) return;

                // The format follows the file extension, not the selected filter. Any name that
                // does not end in .pdf is saved as PNG.
                if (dlg.FileName.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase))
                    _chart.ExportToPdf(dlg.FileName);
                else
                    _chart.ExportToImage(dlg.FileName, DXImageFormat.Png);

                XtraMessageBox.Show("Gráfica guardada en:\n" + dlg.FileName,
                    "Guardar", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception ex)
            {
                AppLogger.Debug("[GraficaConsultaUi] Guardar: " + ex.Message);
                XtraMessageBox.Show("No fue posible guardar la gráfica: " + ex.Message,
                    "Guardar", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        /// <summary>
        /// This is async void because it runs from a Click handler. Every exception must be caught
        /// here, or it would reach the message loop.
        /// </summary>
        private async void Enviar()
        {
            try
            {
                if (_chart.Series.Count == 0 || _gridView.GridControl == null)
                {
                    XtraMessageBox.Show("No hay gráfica que enviar.", "Enviar", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }

                // The email subject uses the form's caption, and the footer text goes along as the
                // summary.
                var titulo = FindForm()?.Text ?? "Consulta";
                await EstadisticasEmailHelper.EnviarReporteAsync(
                    titulo, NombreArchivo(), "GraficaConsulta",
                    _gridView, _gridView.GridControl, new[] { _chart }, _pie.Text);
            }
            catch (Exception ex)
            {
                AppLogger.Debug("[GraficaConsultaUi] Enviar: " + ex.Message);
                XtraMessageBox.Show("No fue posible enviar la gráfica: " + ex.Message,
                    "Enviar", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        private string NombreArchivo()
        {
            var titulo = FindForm()?.Text ?? "Grafica";
            // Splitting on invalid characters and concatenating drops them, so "Ventas/Día"
            // becomes "VentasDía". Spaces then become underscores.
            var limpio = string.Concat(titulo.Split(Path.GetInvalidFileNameChars()));
            limpio = limpio.Replace(' ', '_');
            // A caption made only of invalid characters falls back to "Grafica" before the
            // timestamp is added.
            if (limpio.Length == 0) limpio = "Grafica";
            return limpio + "_" + HorarioSistema.Ahora().ToString("yyyyMMdd_HHmmss");
        }
    }
}
