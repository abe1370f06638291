using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using DevExpress.Data;
using DevExpress.XtraEditors;
using DevExpress.Utils;
using DevExpress.XtraGrid;
using DevExpress.XtraGrid.Columns;
using DevExpress.XtraGrid.Views.Base;
using DevExpress.XtraGrid.Views.Grid;
using IxriZo.Core.Reportes;

namespace IxriZo.Reportes;

/// <summary>
/// Helper estatico para aplicar mejoras consistentes a todos los GridView de la app:
/// busqueda siempre visible, formato condicional (Cancelado resaltado),
/// totales en pie de columna, agrupacion y mejora visual.
///
/// Uso tipico:
///   <code>
///   GridViewHelper.AplicarBusqueda(gvReporte);
///   GridViewHelper.AplicarFormatoCondicional(gvReporte);
///   GridViewHelper.AplicarTotalesPie(gvReporte);
///   GridViewHelper.AplicarAgrupacion(gvReporte);
///   </code>
/// </summary>
internal static class GridViewHelper
{
    /// <summary>
    /// Hace que la fila seleccionada se conserve al recargar la rejilla: recuerda el
    /// renglon enfocado y vuelve a cargar cuando el usuario hace clic en otra fila o
    /// cuando cambia el origen de datos; los cambios de foco programaticos solo se registran.
    /// </summary>
    public static void ReforzarSeleccion(GridView view, Action cargar)
    {
        GridControl gc = view?.GridControl;
        if (gc == null || cargar == null) return;

        // int.MinValue marks "nothing loaded yet"; no real row handle has that value, so the first
        // valid row always counts as new.
        int ultimo = int.MinValue;

        // Focus changes, including programmatic ones, only record the focused handle here. They
        // never call cargar and leave the loaded handle untouched.
        int enfocado = int.MinValue;
        view.FocusedRowChanged += (_, e) => enfocado = e.FocusedRowHandle;

        view.RowClick += (_, _) =>
        {
            int fo = view.FocusedRowHandle;
            // Negative handles are group rows or the new-item row, so they never trigger a load.
            // Clicking the row that is already recorded does not reload either.
            if (fo >= 0 && fo != ultimo)
            {
                ultimo = fo;
                cargar();
            }
        };

        gc.DataSourceChanged += (_, _) =>
        {
            // After a new data source, the old handle no longer refers to the same record.
            // Resetting it lets the row now in focus load even if it has the same handle.
            ultimo = int.MinValue;
            if (gc.IsHandleCreated)
            {
                // BeginInvoke defers the reselection until the grid has rebuilt its rows for the
                // new source. If posting fails, it runs inline instead.
                try { gc.BeginInvoke((Action)Reseleccionar); }
                catch { Reseleccionar(); }
            }
            else Reseleccionar();
        };

        // Shared by both the deferred path and the immediate path. It needs at least one row and a
        // non-negative focused handle that differs from the recorded one.
        void Reseleccionar()
        {
            int fo = view.FocusedRowHandle;
            if (view.RowCount > 0 && fo >= 0 && fo != ultimo)
            {
                ultimo = fo;
                cargar();
            }
        }
    }

    /// <summary>
    /// Habilita la caja de busqueda siempre visible, filtrando al escribir y
    /// resaltando las coincidencias.
    /// </summary>
    public static void AplicarBusqueda(GridView gv)
    {
        gv.OptionsFind.AlwaysVisible = true;
        gv.OptionsFind.FindMode = FindMode.Always;
        gv.OptionsFind.HighlightFindResults = true;
        gv.OptionsFind.ShowFindButton = false;
        gv.OptionsFind.ShowCloseButton = false;
    }

    private static bool EsValorNumerico(object? valor) =>
        valor is decimal or double or float or int or long or short or byte or sbyte or uint or ulong or ushort;

    /// <summary>
    /// Pinta en rojo cuando la columna Estatus/Estado == "Cancelado",
    /// y colorea numericos negativos/positivos en Diferencia, Ganancia, Stock.
    /// </summary>
    public static void AplicarFormatoCondicional(GridView gv)
    {
        // Evitar aplicar dos veces el mismo handler
        var yaAplicado = (gv.Tag?.ToString() ?? "");
        // The marker in Tag keeps repeated calls from stacking duplicate RowStyle and RowCellStyle
        // handlers on the same view. Any other text already in Tag is kept and the marker is
        // appended to it.
        if (yaAplicado.Contains("|FC|")) return;
        gv.Tag = yaAplicado + "|FC|";

        gv.RowStyle += (_, e) =>
        {
            // Cancelado: fondo rojo claro + texto rojo
            foreach (string campoCancel in new[] { "Estatus", "Estado" })
            {
                // Only the first of Estatus/Estado that exists is checked. The break below stops
                // the loop once a present column does not read "Cancelado".
                if (gv.Columns[campoCancel] == null) continue;
                // This compares the display text, not the raw value, so a column with a lookup
                // editor must show the literal word "Cancelado".
                var v = gv.GetRowCellDisplayText(e.RowHandle, campoCancel);
                if (string.Equals(v, "Cancelado", StringComparison.OrdinalIgnoreCase))
                {
                    e.Appearance.BackColor = System.Drawing.Color.FromArgb(255, 210, 210);
                    e.Appearance.ForeColor = System.Drawing.Color.DarkRed;
                    // HighPriority gives this row appearance precedence, so the cancelled colors
                    // are not replaced by other appearance settings.
                    e.HighPriority = true;
                    // Returning here also skips the break. Either way, only one column is
                    // inspected.
                    return;
                }
                break;
            }
        };

        // Numericos negativos en rojo (Diferencia, Ganancia, Stock)
        gv.RowCellStyle += (_, e) =>
        {
            try
            {
                // The Diferencia column is converted even when its value is not one of the numeric
                // types, such as numeric text. A failed conversion falls into the catch and only
                // gets logged.
                bool esDiferencia = e.Column == gv.Columns["Diferencia"];
                // Other columns are colored only when the cell holds a boxed numeric type, so
                // strings and dates never reach Convert.
                if (!esDiferencia && !EsValorNumerico(e.CellValue))
                    return;

                // Convert.ToDecimal turns null into 0, which gets no color.
                decimal v = Convert.ToDecimal(e.CellValue);
                if (v < 0)
                {
                    e.Appearance.ForeColor = System.Drawing.Color.DarkRed;
                    e.Appearance.Options.UseForeColor = true;
                }
                else if (v > 0 && esDiferencia)
                {
                    // Verde solo para diferencia positiva.
                    e.Appearance.ForeColor = System.Drawing.Color.DarkGreen;
                    e.Appearance.Options.UseForeColor = true;
                }
            }
            catch (Exception ex)
            {
                IxriZo.Helpers.AppLogger.Debug("[GridViewHelper] " + ex.Message);
            }
        };

        // Stock negativo se pinta en amarillo/naranja
        gv.RowStyle += (_, e) =>
        {
            // Only the first of these columns that exists is checked. The break after the try
            // stops the loop even when the conversion failed.
            foreach (var campo in new[] { "Existencia", "Stock", "ExistenciaSistema" })
            {
                if (gv.Columns[campo] == null) continue;
                try
                {
                    // DBNull makes Convert throw, which is logged and leaves the row uncolored.
                    // Negative stock gets the orange background, while cancelled rows use
                    // HighPriority.
                    var v = Convert.ToDecimal(gv.GetRowCellValue(e.RowHandle, campo));
                    if (v < 0)
                    {
                        e.Appearance.BackColor = System.Drawing.Color.FromArgb(255, 240, 200);
                        e.Appearance.Options.UseBackColor = true;
                    }
                }
                catch (Exception ex)
                {
                    IxriZo.Helpers.AppLogger.Debug("[GridViewHelper] " + ex.Message);
                }
                break;
            }
        };
    }

    /// <summary>
    /// Aplica formato a las columnas numericas segun su naturaleza semantica,
    /// detectada con reglas puras (nombre + tipo). No sobreescribe un formato
    /// que la pantalla ya haya definido.
    /// </summary>
    public static void AplicarFormatoPorNaturaleza(GridView gv)
    {
        if (gv == null) return;

        // Solo si hay algo numerico que formatear.
        var hayNumericas = gv.Columns.Cast<GridColumn>()
            .Any(c => FormatoColumna.EsNumerico(c.ColumnType));
        // Grids with no numeric column return before the configuration is read.
        if (!hayNumericas) return;

        // Con el formato desactivado no se altera la presentacion de los importes y las cantidades.
        if (!FormatoReporteConfig.Activo) return;

        foreach (GridColumn col in gv.Columns)
        {
            try
            {
                // A format string that the screen or designer already set always wins and is never
                // overwritten.
                if (!string.IsNullOrEmpty(col.DisplayFormat.FormatString))
                    continue;

                var tipo = col.ColumnType;
                if (!FormatoColumna.EsNumerico(tipo))
                    continue;

                var naturaleza = FormatoColumna.Detectar(col.FieldName, col.Caption, tipo);
                var formato = FormatoColumna.Formato(naturaleza, tipo);
                // A nature with no format leaves the column unchanged.
                if (formato == null)
                    continue;

                col.DisplayFormat.FormatType = FormatType.Numeric;
                col.DisplayFormat.FormatString = formato;
            }
            catch (Exception ex)
            {
                IxriZo.Helpers.AppLogger.Debug("[GridViewHelper] " + ex.Message);
            }
        }
    }

    /// <summary>Naturaleza semantica detectada para una columna visible.</summary>
    private static NaturalezaDato NaturalezaDe(GridColumn col)
    {
        // If detection throws, the column is treated as Decimal, so it is still summed and
        // formatted with a decimal pattern.
        try { return FormatoColumna.Detectar(col.FieldName, col.Caption, col.ColumnType); }
        catch { return NaturalezaDato.Numero; }
    }

    /// <summary>
    /// Formato del texto del resumen: el que ya trae la columna si lo define; si no, el
    /// de su naturaleza, o N0/N2 segun el tipo cuando el formato esta desactivado.
    /// </summary>
    private static string FormatoResumen(GridColumn col, NaturalezaDato naturaleza)
    {
        string? explicito = col.DisplayFormat.FormatString;
        // An explicit column format is wrapped as a composite format. For example, "C2" becomes
        // "{0:C2}", so the summary matches the cells.
        if (!string.IsNullOrEmpty(explicito)) return "{0:" + explicito + "}";

        return FormatoReporteConfig.Activo
            ? FormatoColumna.FormatoCompuesto(naturaleza, col.ColumnType)
            : FormatoColumna.EsEntero(col.ColumnType) ? "{0:N0}" : "{0:N2}";
    }

    /// <summary>
    /// Aplica agrupacion simple en GroupSummaries (totales por grupo).
    /// Si la columna NO es numerica, no agrega nada.
    /// </summary>
    public static void AplicarAgrupacion(GridView gv)
    {
        gv.OptionsView.ShowGroupPanel = true;
        // Group footers stay visible even for collapsed groups, so the group totals are always on
        // screen.
        gv.GroupFooterShowMode = GroupFooterShowMode.VisibleAlways;

        // Formato que sigue al nombre de la columna; lo que ya traia uno del diseño se conserva.
        AplicarFormatoPorNaturaleza(gv);

        // Sumatorias por grupo: solo en columnas que se totalizan o se promedian.
        gv.GroupSummary.Clear();
        foreach (GridColumn col in gv.Columns)
        {
            if (!FormatoColumna.EsNumerico(col.ColumnType)) continue;

            NaturalezaDato naturaleza = NaturalezaDe(col);
            if (!SeResume(naturaleza, col)) continue;

            gv.GroupSummary.Add(new GridGroupSummaryItem
            {
                FieldName = col.FieldName,
                SummaryType = FormatoColumna.SePromedia(naturaleza) ? TipoPromedio(gv, col.FieldName) : SummaryItemType.Sum,
                DisplayFormat = FormatoColumna.SePromedia(naturaleza)
                    ? col.Caption + " prom: " + FormatoResumen(col, naturaleza)
                    : col.Caption + ": " + FormatoResumen(col, naturaleza),
            });
        }
    }

    // ── Promedios sin nulos ───────────────────────────────────────────────────────
    //
    // Las columnas marcadas se promedian con un calculo propio: se suman los valores
    // no nulos y se dividen entre la cantidad de no nulos.

    private static readonly ConditionalWeakTable<GridView, HashSet<string>> _promediaSinNulos = new();

    /// <summary>
    /// Marca las columnas que deben promediarse ignorando los nulos.
    /// </summary>
    public static void PromediarSinNulos(GridView gv, params string[] campos)
    {
        if (gv == null) return;

        // The factory runs only once per view. The CustomSummaryCalculate handler is attached
        // exactly once, however many times columns are marked. The weak table drops the entry when
        // the view is collected.
        var set = _promediaSinNulos.GetValue(gv, vista =>
        {
            vista.CustomSummaryCalculate += CalcularPromedioSinNulos;
            return new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        });
        // Field names are matched case-insensitively. Marking a field twice has no extra effect.
        foreach (string campo in campos) set.Add(campo);
    }

    /// <summary>
    /// PromediarSinNulos must be called before AplicarTotalesPie or AplicarAgrupacion, because the
    /// summary type is chosen when the items are built.
    /// </summary>
    private static bool PromediaSinNulos(GridView gv, string campo)
    {
        return _promediaSinNulos.TryGetValue(gv, out HashSet<string>? set) && set.Contains(campo);
    }

    /// <summary>
    /// Tipo de resumen para un promedio: las columnas marcadas se calculan ignorando
    /// los nulos; las demas usan el promedio nativo.
    /// </summary>
    private static SummaryItemType TipoPromedio(GridView gv, string campo) =>
        PromediaSinNulos(gv, campo) ? SummaryItemType.Custom : SummaryItemType.Average;

    private static void CalcularPromedioSinNulos(object? sender, CustomSummaryEventArgs e)
    {
        if (sender is not GridView gv || e.Item is not GridSummaryItem item) return;
        // Custom summaries that this helper did not mark are left for other handlers.
        if (item.SummaryType != SummaryItemType.Custom || !PromediaSinNulos(gv, item.FieldName)) return;

        switch (e.SummaryProcess)
        {
            case CustomSummaryProcess.Start:
                // The running state lives in the item's Tag and is reset at the start of every
                // group or footer pass.
                item.Tag = new[] { 0m, 0m };            // total y cantidad de no nulos
                break;
            case CustomSummaryProcess.Calculate:
                // Null and DBNull are skipped entirely, so they affect neither the total nor the
                // count. For example, 10, null, 20 gives 30 / 2 = 15.
                if (item.Tag is decimal[] acumulado
                    && e.FieldValue is not null && e.FieldValue is not DBNull)
                {
                    acumulado[0] += Convert.ToDecimal(e.FieldValue, System.Globalization.CultureInfo.InvariantCulture);
                    acumulado[1]++;
                }
                break;
            case CustomSummaryProcess.Finalize:
                // If every value was null, the count is 0. Instead of dividing by zero, the
                // summary is set to DBNull and shows empty.
                e.TotalValue = item.Tag is decimal[] f && f[1] > 0
                    ? f[0] / f[1]
                    : (object)DBNull.Value;             // todo nulo -> el resumen queda vacio
                break;
        }
    }

    /// <summary>
    /// Aplica totales en pie de columna (FooterSummaryItems) para las columnas
    /// numericas y un contador de filas en la primera numerica no entera.
    /// </summary>
    public static void AplicarTotalesPie(GridView gv)
    {
        gv.OptionsView.ShowFooter = true;
        // This tracks whether the row counter has been placed yet, so there is at most one counter
        // per grid.
        bool primera = true;

        // Formato que sigue al nombre de la columna; lo que ya traia uno del diseño se conserva.
        AplicarFormatoPorNaturaleza(gv);

        foreach (GridColumn col in gv.Columns)
        {
            // Every column's footer is cleared, including non-numeric ones, so repeated calls
            // start clean and earlier summaries are dropped.
            col.Summary.Clear();
            if (!FormatoColumna.EsNumerico(col.ColumnType)) continue;

            NaturalezaDato naturaleza = NaturalezaDe(col);
            if (SeResume(naturaleza, col))
            {
                col.Summary.Add(
                    FormatoColumna.SePromedia(naturaleza) ? TipoPromedio(gv, col.FieldName) : SummaryItemType.Sum,
                    col.FieldName,
                    FormatoColumna.SePromedia(naturaleza) ? "Prom: " + FormatoResumen(col, naturaleza) : FormatoResumen(col, naturaleza));
            }

            // Un solo contador de renglones, en la primera columna numerica no entera.
            if (primera && !FormatoColumna.EsEntero(col.ColumnType))
            {
                col.Summary.Add(SummaryItemType.Count, col.FieldName, "Renglones: {0:N0}");
                primera = false;
            }
        }
    }

    /// <summary>
    /// Deja los totales del pie y de grupo solo en las columnas indicadas y quita los demas.
    /// Los contadores de renglones se conservan.
    /// </summary>
    /// <param name="gv">Grilla a ajustar.</param>
    /// <param name="campos">Columnas cuyo resumen se conserva.</param>
    public static void DejarTotalesSoloEn(GridView gv, IEnumerable<string> campos)
    {
        if (gv == null) return;
        // A null list means that only the row counters survive.
        var conservar = new HashSet<string>(campos ?? Array.Empty<string>(), StringComparer.OrdinalIgnoreCase);

        foreach (GridColumn col in gv.Columns)
        {
            if (conservar.Contains(col.FieldName)) continue;
            // The loop walks backwards so RemoveAt does not shift the items still to be visited.
            for (int i = col.Summary.Count - 1; i >= 0; i--)
                if (col.Summary[i].SummaryType != SummaryItemType.Count) col.Summary.RemoveAt(i);
        }

        for (int i = gv.GroupSummary.Count - 1; i >= 0; i--)
        {
            var item = gv.GroupSummary[i];
            // Group-level counters are kept whatever their field.
            if (item.SummaryType == SummaryItemType.Count) continue;
            if (!conservar.Contains(item.FieldName ?? string.Empty)) gv.GroupSummary.RemoveAt(i);
        }
    }

    /// <summary>
    /// Indica si la columna lleva resumen: no la de total de piezas, ni las de
    /// promedio o precio unitario.
    /// </summary>
    private static bool SeResume(NaturalezaDato naturaleza, GridColumn col)
    {
        // TotalPiezas never gets a summary, even when formatting is disabled.
        if (EsTotalDePiezas(col)) return false;

        // With formatting active, a column is summarized only if its nature is summed or averaged
        // and its name or caption does not mark it as an average or a unit price.
        return FormatoReporteConfig.Activo
            ? (FormatoColumna.SeTotaliza(naturaleza) || FormatoColumna.SePromedia(naturaleza))
                && !FormatoColumna.EsPromedio(col.FieldName, col.Caption)
                && !FormatoColumna.EsUnitario(col.FieldName, col.Caption)
            : true;                           // si el formato esta desactivado se totaliza todo
    }

    /// <summary>
    /// Columna con la cantidad total de piezas (campo TotalPiezas, sin distinguir mayusculas).
    /// </summary>
    private static bool EsTotalDePiezas(GridColumn col)
    {
        return string.Equals(col.FieldName, "TotalPiezas", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Da a la columna de piezas su titulo y su visibilidad.
    /// </summary>
    /// <param name="col">Columna de piezas.</param>
    /// <param name="conVista">False para ocultarla de la rejilla.</param>
    /// <param name="titular">
    /// Le pone el titulo estandar de la columna. Se pasa false cuando la pantalla
    /// le da un nombre propio.
    /// </param>
    public static void ColumnaDePiezas(GridColumn col, bool conVista, bool titular = true)
    {
        if (col == null) return;
        if (titular) col.Caption = PresentacionColumna.Titulo(col.FieldName);
        // A hidden column keeps its data, so summaries and filters that use the field still work.
        // This call never makes a hidden column visible again.
        if (!conVista) col.Visible = false;           // los datos siguen cargados, pero no va en la rejilla
    }

    /// <summary>
    /// Fija a la izquierda la primera columna visible.
    /// </summary>
    public static void FijarPrimeraColumna(GridView gv)
    {
        var primera = gv.Columns
            .Cast<GridColumn>()
            .Where(c => c.Visible)
            .OrderBy(c => c.VisibleIndex)
            .FirstOrDefault();

        if (primera != null)
            primera.Fixed = FixedStyle.Left;
    }

    /// <summary>Aplica la presentacion de columnas (titulo + visible/oculta) al GridView.</summary>
    public static void AplicarPresentacionColumnas(GridView gv)
    {
        if (gv == null) return;

        foreach (GridColumn col in gv.Columns)
        {
            if (col == null || string.IsNullOrWhiteSpace(col.FieldName)) continue;
            // This only hides columns. A column already hidden is never shown again here.
            if (PresentacionColumna.SeOculta(col.FieldName)) col.Visible = false;
        }

        // Titles run after hiding so that duplicate detection only looks at the columns that
        // remain visible.
        AplicarTitulos(gv);
    }

    /// <summary>True si ningun encabezado es presentable (todos son crudos o titulos generados).</summary>
    public static bool EncabezadosCrudos(GridView gv)
    {
        // Una grilla sin columnas no tiene encabezados crudos.
        if (gv == null || gv.Columns.Count == 0) return false;

        foreach (GridColumn col in gv.Columns)
        {
            if (col == null || string.IsNullOrWhiteSpace(col.FieldName)) continue;
            string cap = col.Caption ?? string.Empty;
            // A single caption that is neither raw nor generated is enough to say the headers are
            // presentable.
            if (!PresentacionColumna.EsEncabezadoCrudo(cap, col.FieldName)
                && !string.Equals(cap, PresentacionColumna.Titulo(col.FieldName), StringComparison.Ordinal)
                && !string.Equals(cap, PresentacionColumna.TituloLiteral(col.FieldName), StringComparison.Ordinal))
                return false;
        }
        return true;
    }

    /// <summary>Normaliza los titulos de columna crudos, evitando titulos repetidos entre las visibles.</summary>
    public static void AplicarTitulos(GridView gv)
    {
        if (gv == null) return;

        var usados = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var procesar = new List<GridColumn>();
        foreach (GridColumn col in gv.Columns)
        {
            if (col == null || string.IsNullOrWhiteSpace(col.FieldName)) continue;
            string cap = col.Caption ?? string.Empty;
            bool crudo = PresentacionColumna.EsEncabezadoCrudo(cap, col.FieldName)
                || string.Equals(cap, PresentacionColumna.Titulo(col.FieldName), StringComparison.Ordinal)
                || string.Equals(cap, PresentacionColumna.TituloLiteral(col.FieldName), StringComparison.Ordinal);
            // Captions the screen set itself are kept. Visible ones are reserved so that generated
            // titles do not repeat them.
            if (crudo)
                procesar.Add(col);
            else if (col.Visible)
                usados.Add(cap.Trim());
        }

        // Visible columns pick their titles first, in column order. Hidden ones are renamed last
        // and never reserve a name, so they cannot force a visible column onto its literal title.
        foreach (GridColumn col in procesar.OrderBy(c => !c.Visible).ThenBy(c => c.AbsoluteIndex))
        {
            string label = PresentacionColumna.Titulo(col.FieldName);
            if (string.IsNullOrWhiteSpace(label)) continue;
            // On a clash, the literal title is used if it is free. Otherwise the duplicate
            // standard title is kept.
            if (col.Visible && usados.Contains(label))
            {
                string literal = PresentacionColumna.TituloLiteral(col.FieldName);
                if (!string.IsNullOrWhiteSpace(literal) && !usados.Contains(literal))
                    label = literal;
            }
            col.Caption = label;
            if (col.Visible) usados.Add(label);
        }
    }

    /// <summary>
    /// Reordena las columnas visibles segun el orden semantico de sus campos.
    /// </summary>
    public static void OrdenarPorCampoSemantico(GridView gv)
    {
        if (gv == null || gv.Columns.Count == 0) return;

        var visibles = gv.Columns.Cast<GridColumn>()
            .Where(c => c != null && c.Visible && !string.IsNullOrWhiteSpace(c.FieldName))
            .OrderBy(c => c.VisibleIndex)
            .ToList();
        if (visibles.Count < 2) return;

        // Columns whose field does not come back from Ordenar keep their current index.
        var orden = CampoSemantico.Ordenar(visibles.Select(c => c.FieldName));
        var porCampo = visibles
            .GroupBy(c => c.FieldName, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);

        // BeginUpdate batches the index changes into one relayout. The finally block guarantees
        // that EndUpdate runs even if an assignment throws.
        gv.BeginUpdate();
        try
        {
            for (int i = 0; i < orden.Count; i++)
            {
                if (porCampo.TryGetValue(orden[i], out GridColumn? col))
                    col.VisibleIndex = i;
            }
        }
        finally
        {
            gv.EndUpdate();
        }
    }

    /// <summary>
    /// Aplica todas las mejoras anteriores en una sola llamada.
    /// Es lo que conviene usar en cada formulario al final de cargar datos.
    /// </summary>
    public static void AplicarTodasMejoras(this GridView gv)
    {
        AplicarBusqueda(gv);
        AplicarFormatoCondicional(gv);
        // The formats are applied before the footer and group summaries, which read them.
        // AplicarTotalesPie and AplicarAgrupacion call this again, and existing formats are
        // skipped.
        AplicarFormatoPorNaturaleza(gv);
        AplicarTotalesPie(gv);
        AplicarAgrupacion(gv);
        FijarPrimeraColumna(gv);
        GridAccionesHelper.Aplicar(gv);
        // This runs last and turns ColumnAutoWidth back on, which undoes AnchoFijoScrollLateral if
        // that was called earlier.
        AsegurarScroll(gv);
    }

    /// <summary>
    /// Ancho PLANO con scroll: desactiva AutoFill para que las
    /// columnas queden tal cual (no incrementadas) y el scroll horizontal siempre
    /// recorra hasta la ultima columna. Para reportes de muchas columnas.
    /// </summary>
    public static void AnchoFijoScrollLateral(GridView gv)
    {
        if (gv == null) return;
        gv.OptionsView.ColumnAutoWidth = false;
        // Any failure in BestFitColumns is ignored, and the widths stay as they were.
        try { gv.BestFitColumns(); } catch { }
    }

    /// <summary>
    /// Ajusta el anclaje de la rejilla y engancha el desplazamiento con rueda y flechas.
    /// </summary>
    public static void AsegurarScroll(GridView gv)
    {
        if (gv == null) return;

        var ctrl = gv.GridControl;

        // Una rejilla sin Dock anclada solo arriba/izquierda se ancla a los cuatro
        // lados para que crezca con el formulario.
        if (ctrl != null
            && ctrl.Dock == System.Windows.Forms.DockStyle.None
            && ctrl.Anchor == (System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left))
        {
            ctrl.Anchor = System.Windows.Forms.AnchorStyles.Top
                | System.Windows.Forms.AnchorStyles.Bottom
                | System.Windows.Forms.AnchorStyles.Left
                | System.Windows.Forms.AnchorStyles.Right;
        }

        // A grid with no columns still gets the anchor change but no scroll hooks.
        if (gv.Columns.Count == 0) return;
        try
        {
            // Columns are stretched to fill the width, so AnchoFijoScrollLateral has to be called
            // after this for wide reports.
            gv.OptionsView.ColumnAutoWidth = true;
            IxriZo.Helpers.DesplazamientoRejillas.Enganchar(gv);   // rueda y flechas
        }
        catch (Exception ex) { IxriZo.Helpers.AppLogger.Debug("[GridViewHelper] AsegurarScroll: " + ex.Message); }
    }
}
