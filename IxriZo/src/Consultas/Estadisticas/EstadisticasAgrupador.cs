using DevExpress.XtraCharts;
using DevExpress.XtraEditors;
using DevExpress.XtraGrid;
using DevExpress.XtraGrid.Views.Grid;
using IxriZo.Articulos;
using IxriZo.Core.Articulos;
using IxriZo.Helpers;
using System.Data;

namespace IxriZo.Consultas.Estadisticas
{
    /// <summary>
    /// Selector de agrupador ("Familia" por defecto) y la consulta dinámica de resumen.
    /// </summary>
    internal static class EstadisticasAgrupador
    {
        /// <summary>
        /// Un catálogo extendido concretado como opción del combo de agrupador.
        /// </summary>
        public sealed record OpcionCatalogo(int IdCatalogo, string Descripcion)
        {
            /// <summary>
            /// The combo displays this text, and UI.Agrupador reads it back through
            /// SelectedItem.ToString().
            /// </summary>
            public override string ToString() => Descripcion;
        }

        /// <summary>
        /// SQL para agrupar un resumen de ventas según el agrupador elegido:
        ///   - Familia|Subfamilia|Categoría: las tablas de agrupación del
        ///     esquema cliente con la columna real del esquema.
        ///   - <paramref name="catalogoExt"/> != null: agrupa por catálogo extendido
        ///     (los no capturados caen en su grupo "SIN ...").
        /// </summary>
        public static (string nombreExpr, string joinClause, string groupByExpr) Sql(
            EstadisticasSchemaHelper.SchemaMap s, string agrupador, OpcionCatalogo? catalogoExt = null)
        {
            // A catalog option takes priority over the agrupador text, since UI.Agrupador returns
            // the catalog description when a catalog is selected.
            if (catalogoExt != null)
            {
                int id = catalogoExt.IdCatalogo;
                // Example: a catalog "Talla " gives the bucket "SIN TALLA" for articles with no
                // value captured. A null description still yields "SIN ".
                string sinNombre = "SIN " + (catalogoExt.Descripcion ?? string.Empty).Trim().ToUpperInvariant();
                return (
                    CatalogosExtendidosSql.ExprDescripcion(id, sinNombre) + " AS Nombre",
                    CatalogosExtendidosSql.Joins(new[] { id }, "a.[" + s.ArticulosIdCol + "]").TrimStart('\n'),
                    CatalogosExtendidosSql.ExprGrupo(id));
            }

            // The match ignores case and surrounding spaces. Null, empty or unknown text falls
            // through to Familia.
            switch ((agrupador ?? string.Empty).Trim().ToLowerInvariant())
            {
                case "subfamilia":
                    return (
                        "ISNULL(g.[" + s.SubfamiliasDescripcionCol + "], 'SIN SUBFAMILIA') AS Nombre",
                        $"LEFT JOIN [{s.SubfamiliasTable}] g ON a.[{s.ArticulosSubfamiliaIdCol}] = g.[{s.SubfamiliasIdCol}]",
                        "g.[" + s.SubfamiliasDescripcionCol + "]");

                case "categoria":
                // Both spellings are accepted because the combo item is "Categoría" with the
                // accent.
                case "categoría":
                    return (
                        "ISNULL(g.[" + s.CategoriasDescripcionCol + "], 'SIN CATEGORÍA') AS Nombre",
                        $"LEFT JOIN [{s.CategoriasTable}] g ON a.[{s.ArticulosCategoriaIdCol}] = g.[{s.CategoriasIdCol}]",
                        "g.[" + s.CategoriasDescripcionCol + "]");

                // LEFT JOIN keeps articles without a group. They show up under the ISNULL label,
                // while grouping still uses the raw column, so all of them land in one NULL group.
                default: // "familia"
                    return (
                        "ISNULL(g.[" + s.FamiliasDescripcionCol + "], 'SIN FAMILIA') AS Nombre",
                        $"LEFT JOIN [{s.FamiliasTable}] g ON a.[{s.ArticulosFamiliaIdCol}] = g.[{s.FamiliasIdCol}]",
                        "g.[" + s.FamiliasDescripcionCol + "]");
            }
        }

        /// <summary>
        /// Rebuilds only the catalog options. The fixed Familia/Subfamilia/Categoría items stay in
        /// place.
        /// </summary>
        internal static void AgregarCatalogos(UI ui, IReadOnlyList<CatalogoExt>? catalogos)
        {
            if (ui?.Combo == null) return;
            var items = ui.Combo.Properties.Items;
            // The selected catalog is saved by id, because the old OpcionCatalogo instances are
            // removed below.
            int? prev = (ui.Combo.SelectedItem as OpcionCatalogo)?.IdCatalogo;
            items.BeginUpdate();
            try
            {
                // The loop runs backwards so RemoveAt does not shift indexes that have not been
                // visited yet.
                for (int i = items.Count - 1; i >= 0; i--)
                    if (items[i] is OpcionCatalogo)
                        items.RemoveAt(i);   // conserva Familia/Subfamilia/Categoría
                // A null list leaves only the three fixed options.
                if (catalogos != null)
                    foreach (var c in catalogos)
                        items.Add(new OpcionCatalogo(c.Id, c.Descripcion));
            }
            finally { items.EndUpdate(); }

            // If the previous catalog is no longer active, selection goes back to index 0
            // (Familia). Reselecting fires SelectedIndexChanged and so reloads.
            if (prev.HasValue)
            {
                object? match = null;
                foreach (var it in items)
                    if (it is OpcionCatalogo o && o.IdCatalogo == prev.Value) { match = it; break; }
                if (match != null) ui.Combo.SelectedItem = match;
                else ui.Combo.SelectedIndex = 0;
            }
        }

        // ══════════════════════ UI embebida: combo + gráfica ══════════════════════

        /// <summary>Controles embebidos por estadística: selector de agrupador + gráfica toggleable.</summary>
        public sealed class UI
        {
            public ComboBoxEdit Combo = null!;
            public ChartControl Chart = null!;
            public CheckEdit Chk = null!;
            /// <summary>
            /// With nothing selected this returns "Familia", matching the default branch of Sql.
            /// </summary>
            public string Agrupador => Combo.SelectedItem?.ToString() ?? "Familia";

            /// <summary>Catálogo extendido seleccionado en el combo, o null si va por Familia/Subfamilia/Categoría.</summary>
            public OpcionCatalogo? CatalogoExt => Combo.SelectedItem as OpcionCatalogo;
        }

        /// <summary>
        /// Monta el combo + gráfica sobre el grid.
        /// </summary>
        public static UI Montar(GridControl gridFamilias, Action recargar)
        {
            var ctrl = gridFamilias.Parent;
            // Retitling only happens when the host has the expected GroupControl/XtraTabPage
            // shape. Otherwise the titles are left untouched.
            if (ctrl is DevExpress.XtraEditors.GroupControl gc) gc.Text = "Resumen de Ventas por Agrupador";
            if (ctrl?.Parent is DevExpress.XtraTab.XtraTabPage pg) pg.Text = "Ventas por Agrupador";
            // Host = padre directo del grid.
            if (ctrl == null) ctrl = gridFamilias;

            var barra = new PanelControl { Dock = System.Windows.Forms.DockStyle.Top, Height = 32 };
            var lbl = new LabelControl { Text = "Agrupar por:", Location = new System.Drawing.Point(8, 8), AutoSizeMode = LabelAutoSizeMode.None, Size = new System.Drawing.Size(72, 18) };
            var combo = new ComboBoxEdit { Location = new System.Drawing.Point(84, 5), Size = new System.Drawing.Size(160, 22) };
            combo.Properties.TextEditStyle = DevExpress.XtraEditors.Controls.TextEditStyles.HideTextEditor;
            combo.Properties.Items.AddRange(new object[] { "Familia", "Subfamilia", "Categoría" });
            combo.SelectedIndex = 0;
            var chk = new CheckEdit { Text = "Ver gráfica", Location = new System.Drawing.Point(256, 6), Size = new System.Drawing.Size(110, 20) };
            barra.Controls.Add(lbl); barra.Controls.Add(combo); barra.Controls.Add(chk);

            // The chart starts hidden. Pintar shows it only when the check box is ticked.
            var chart = new ChartControl { Dock = System.Windows.Forms.DockStyle.Bottom, Height = 260, Visible = false };
            // Order matters: docked controls added later lay out first, so the bar takes the top
            // edge before the chart and grid fill the rest.
            ctrl.Controls.Add(chart);
            ctrl.Controls.Add(barra);
            gridFamilias.Dock = System.Windows.Forms.DockStyle.Fill;
            // BringToFront makes the Fill-docked grid lay out last, so it takes only the space the
            // bar and chart leave over.
            gridFamilias.BringToFront();

            var ui = new UI { Combo = combo, Chart = chart, Chk = chk };
            // Both the agrupador and the chart toggle trigger a full reload through the caller's
            // callback.
            combo.SelectedIndexChanged += (_, __) => recargar();
            chk.CheckedChanged += (_, __) => recargar();

            // Los catálogos extendidos activos se agregan al combo con el form ya visible:
            // se engancha al Load del form, o al HandleCreated del grid si aún no tiene form.
            void Agregar()
            {
                // A failed catalog load is only logged, and the combo keeps its three fixed
                // options.
                try { AgregarCatalogos(ui, CatalogosExtendidosRepo.ActivosParaConsumo()); }
                catch (Exception ex) { AppLogger.Debug($"[EstadisticasAgrupador] catálogos extendidos: {ex.Message}"); }
            }
            // Without a form yet, the code waits for the grid handle. Either event can fire again
            // if the form or handle is recreated, which rebuilds the catalog list.
            var form = gridFamilias.FindForm();
            if (form != null) form.Load += (_, __) => Agregar();
            else gridFamilias.HandleCreated += (_, __) => Agregar();

            return ui;
        }

        /// <summary>Pinta la gráfica de barras (Nombre vs MontoTotal). No-op si el toggle está apagado.</summary>
        public static void Pintar(UI ui, System.Data.DataTable? dt)
        {
            var c = ui.Chart;
            // Series are cleared even when hidden, so a later export never picks up a stale chart.
            // ExportarPdfConGrafica checks Series.Count.
            c.Series.Clear();
            if (!ui.Chk.Checked) { c.Visible = false; return; }
            c.Visible = true;
            // The chart stays visible but empty when there are no rows.
            if (dt == null || dt.Rows.Count == 0) return;

            var s = new Series("Total en dinero", ViewType.Bar) { ArgumentDataMember = "Nombre", DataSource = dt };
            s.ValueDataMembers.AddRange("MontoTotal");
            s.LabelsVisibility = DevExpress.Utils.DefaultBoolean.False;
            c.Series.Add(s);
        }

        /// <summary>Encabezados en español + formatos numéricos del grid de agrupador.</summary>
        public static void ConfigurarColumnas(GridView vista)
        {
            void C(string campo, string caption, string? fmt = null)
            {
                var col = vista.Columns[campo];
                if (col == null) return;
                col.Caption = caption;
                // Example: "c2" shows 1234.5 as currency with two decimals, in the current
                // culture.
                if (fmt != null) { col.DisplayFormat.FormatType = DevExpress.Utils.FormatType.Numeric; col.DisplayFormat.FormatString = fmt; }
            }
            C("Nombre", "Nombre");
            C("CantidadVendida", "Total en cantidad", "n2");
            C("Partidas", "Total en partidas", "n0");
            C("MontoTotal", "Total en dinero", "c2");
        }
    }
}
