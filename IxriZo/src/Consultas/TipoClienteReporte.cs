using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Windows.Forms;
using DevExpress.XtraEditors;
using DevExpress.XtraGrid.Views.Grid;
using IxriZo.Clientes;
using IxriZo.Core.Clientes;
using IxriZo.Helpers;
using IxriZo.Reportes;

namespace IxriZo.Consultas
{
    /// <summary>
    /// Filtro + columna + agrupar del reporte "Tipo de cliente". Las consultas
    /// usan estas piezas:
    /// <list type="bullet">
    /// <item>SQL: <see cref="SelectComa"/>, <see cref="Where(string,string)"/> y
    /// <see cref="GroupByComa"/>, con la normalización de
    /// <see cref="TipoClienteNormalizador"/>;</item>
    /// <item>Grid: <see cref="PrepararGrid"/>, al recargar;</item>
    /// </list>
    /// Si la base no tiene la columna, el SELECT/WHERE/GROUP BY quedan en blanco
    /// y el reporte corre sin el filtro.
    /// </summary>
    internal static class TipoClienteReporte
    {
        public const string Columna = "Tipo de cliente";
        public const string Todos   = "(Todos los tipos)";

        private const string Parametro = "@tipoCliNorm";

        /// <summary>Resultado memorizado de la verificación de la columna.</summary>
        private static bool? _disponible;

        private static Dictionary<string, string> _canonicos;

        public static string NombreParametro { get { return Parametro; } }

        /// <summary>Si esta base tiene la columna <c>TipoCliente</c>; la
        /// verificación se memoriza solo cuando da un resultado definido.</summary>
        public static bool Disponible
        {
            get
            {
                // Only a definite true or false is cached. Null from the service means the check
                // has to be retried on the next read.
                if (_disponible.HasValue) return _disponible.Value;
                bool? d = TipoClienteService.ColumnaDisponible();
                if (d.HasValue) _disponible = d;   // no se memoriza lo indeterminado
                // An undetermined result counts as not available, so the report runs without the
                // filter for now.
                return d == true;
            }
        }

        /// <summary>Columna del tipo de cliente para el SELECT, en su forma para
        /// mostrar, con el alias indicado.</summary>
        public static string SelectComa(string colTipo = "c.TipoCliente", string alias = Columna)
        {
            if (!Disponible) return "";
            // The display expression is aliased, while GroupByComa groups by the raw column;
            // queries that use both depend on that expression being valid under this GROUP BY.
            return ",\n       " + TipoClienteNormalizador.SqlParaMostrar(colTipo) +
                " AS [" + alias + "]";
        }

        /// <summary>Columna del tipo de cliente para el GROUP BY.</summary>
        public static string GroupByComa(string colTipo = "c.TipoCliente")
        {
            if (!Disponible) return "";
            return ", " + colTipo;
        }

        /// <summary>
        /// Condición WHERE para el filtro del combo, comparando el valor
        /// normalizado de la columna con <see cref="NombreParametro"/>.
        /// </summary>
        /// <param name="colTipo">Columna del tipo de cliente con su alias.</param>
        /// <param name="cbo">Combo del tipo de cliente.</param>
        public static string Where(string colTipo, ComboBoxEdit cbo)
        {
            // This overload does not check Disponible, unlike the string overload; the result
            // depends only on the combo selection.
            if (Seleccionado(cbo) == null) return "";
            return " AND " + TipoClienteNormalizador.SqlNormalizado(colTipo) + " = @tipoCliNorm";
        }

        public static string WherePorIdCliente(string colIdCliente, ComboBoxEdit cbo)
        {
            return WherePorIdCliente(colIdCliente, Seleccionado(cbo));
        }

        public static string WherePorIdCliente(string colIdCliente, string seleccion)
        {
            if (!Disponible || seleccion == null) return "";
            // The subquery looks the type up by customer id. ISNULL turns a missing customer or a
            // null type into N'', so those rows match the "(Sin tipo)" selection, whose key is
            // also empty.
            return " AND ISNULL((SELECT " + TipoClienteNormalizador.SqlNormalizado("cx.TipoCliente") +
                " FROM dbo.Clientes cx WHERE cx.IdCliente = " + colIdCliente + "), N'') = @tipoCliNorm";
        }

        /// <summary>Agrega <see cref="NombreParametro"/> con el valor ya normalizado
        /// por <see cref="TipoClienteNormalizador.Normalizar"/>; "Sin tipo" pasa a cadena vacía,
        /// lo mismo que compara el WHERE.</summary>
        public static void AgregarParametro(Microsoft.Data.SqlClient.SqlCommand cmd, ComboBoxEdit cbo)
        {
            AgregarParametro(cmd, Seleccionado(cbo));
        }

        public static string Where(string colTipo, string seleccion)
        {
            if (!Disponible || seleccion == null) return "";
            return " AND " + TipoClienteNormalizador.SqlNormalizado(colTipo) + " = @tipoCliNorm";
        }

        public static void AgregarParametro(Microsoft.Data.SqlClient.SqlCommand cmd, string seleccion)
        {
            if (cmd == null || seleccion == null || !Disponible) return;
            // The parameter is added only when one of the WHERE methods above would have produced
            // a condition; adding it with no condition present leaves an unused parameter.
            cmd.Parameters.AddWithValue(Parametro, LlaveFiltro(seleccion));
        }

        private static string LlaveFiltro(string seleccion)
        {
            // "(Sin tipo)" is compared by exact text and maps to an empty string, which is what
            // the normalized SQL and the ISNULL fallback yield for a missing type.
            if (string.Equals(seleccion, "(Sin tipo)", StringComparison.Ordinal)) return string.Empty;
            return TipoClienteNormalizador.Normalizar(seleccion);
        }

        /// <summary>Valor seleccionado en el combo: null = sin filtro
        /// («(Todos los tipos)» o el combo aún vacío), lo demás = el texto
        /// elegido.</summary>
        public static string Seleccionado(ComboBoxEdit cbo)
        {
            string v = cbo?.EditValue?.ToString() ?? "";
            // The "all types" entry and an empty combo both mean no filter, so every caller treats
            // null as "do not filter".
            if (string.IsNullOrWhiteSpace(v) || v == Todos) return null;
            return v;
        }

        /// <summary>
        /// Llena las opciones desde los tipos usados en la base, conservando la
        /// selección previa si sigue existiendo, y muestra/oculta el filtro
        /// según la columna. No recarga el reporte.
        /// </summary>
        public static void CargarCombo(ComboBoxEdit cbo)
        {
            if (cbo == null) return;

            // Disponible is read once so that hiding the filter and the early return agree even if
            // a later check gives a different answer.
            bool disponible = Disponible;
            MostrarFiltro(cbo, disponible);
            if (!disponible) return;

            try
            {
                var tipos = TipoClienteService.ObtenerTiposUsados();
                // The canonical catalogue is rebuilt from the same list that fills the combo, so
                // names in the grid match the options.
                RefrescarCanonicos(tipos);
                // Todos, los tipos usados y al final "(Sin tipo)".
                string previo = cbo.EditValue?.ToString();
                cbo.Properties.Items.Clear();
                cbo.Properties.Items.Add(Todos);
                foreach (var t in tipos) cbo.Properties.Items.Add(t);
                cbo.Properties.Items.Add("(Sin tipo)");
                // Se conserva la selección del usuario.
                cbo.EditValue = previo != null && cbo.Properties.Items.IndexOf(previo) >= 0 ? previo : Todos;
            }
            catch (Exception ex)
            {
                // A failure to load is only logged; the combo keeps whatever items it had at that
                // point.
                IxriZo.Helpers.AppLogger.Debug("[TipoClienteReporte] combo: " + ex.Message);
            }
        }

        private static void MostrarFiltro(ComboBoxEdit cbo, bool visible)
        {
            // A combo inside a reflow field is shown or hidden through its field, so the label
            // goes with it; only free-standing combos use the companion table.
            if (cbo.Parent is UiReflujo.CampoPanel)
            {
                UiReflujo.MostrarCampo(cbo, visible);
                return;
            }

            cbo.Visible = visible;
            Control[] extras;
            // A combo that was never placed by AgregarABarra or AgregarFranja has no companions
            // and only its own visibility changes.
            if (!_acompanantes.TryGetValue(cbo, out extras))
                return;
            foreach (Control ctrl in extras) ctrl.Visible = visible;
        }

        /// <summary>
        /// Inserta la etiqueta + combo + checkbox en una barra a partir de x y
        /// devuelve la x siguiente.
        /// </summary>
        public static int AgregarABarra(Control barra, ComboBoxEdit cbo, CheckEdit chk, int x, int y,
            EventHandler alCambiar = null)
        {
            if (barra == null || cbo == null) return x;

            var lbl = new DevExpress.XtraEditors.LabelControl
            {
                Text = "Tipo cliente:",
                Location = new System.Drawing.Point(x, y + 4),
                AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.None,
                Size = new System.Drawing.Size(72, 20)
            };
            barra.Controls.Add(lbl);

            cbo.Location = new System.Drawing.Point(x + 74, y);
            cbo.Size = new System.Drawing.Size(150, 24);
            // Solo se elige de la lista, no se escribe.
            cbo.Properties.TextEditStyle = DevExpress.XtraEditors.Controls.TextEditStyles.DisableTextEditor;
            if (alCambiar != null) cbo.SelectedIndexChanged += alCambiar;
            barra.Controls.Add(cbo);

            // Width used: a 72 px label, a 2 px gap, a 150 px combo and a 6 px gap add up to 230;
            // the checkbox adds 130 + 8 = 138.
            int nx = x + 230;
            if (chk != null)
            {
                chk.Text = "Agrupar por tipo";
                chk.Location = new System.Drawing.Point(nx, y + 2);
                chk.Size = new System.Drawing.Size(130, 22);
                barra.Controls.Add(chk);
                nx += 138;
            }

            // The label and checkbox are recorded so MostrarFiltro can hide them together with the
            // combo. The table holds the combo weakly, so the entry goes away with it.
            _acompanantes.AddOrUpdate(
                cbo,
                chk != null
                    ? new Control[] { lbl, chk }
                    : new Control[] { lbl });
            return nx;
        }

        /// <summary>
        /// Cuelga una franja propia con el filtro + agrupar en la parte
        /// superior de la ventana, encima de la tabla del reporte.
        /// </summary>
        public static PanelControl AgregarFranja(Form ventana, ComboBoxEdit cbo, CheckEdit chk, GridView vista)
        {
            var panel = new PanelControl { Dock = DockStyle.Top, Height = 44 };
            AgregarABarra(panel, cbo, chk, 8, 10);
            // This requires chk and vista to be non-null. Ticking the checkbox regroups the grid
            // right away, with no reload.
            chk.CheckedChanged += (_, __) => PrepararGrid(vista, chk.Checked);
            ventana.Controls.Add(panel);
            // Se acomoda la franja encima de la tabla.
            ConsultaVistasLayoutHelper.AcomodarBarraEncimaDeLaTabla(ventana, panel, vista.GridControl);
            var encontrados = new List<Control> { panel };
            // Companions already registered for the combo are kept, and the panel is added after
            // them, so hiding the filter hides the whole strip.
            if (_acompanantes.TryGetValue(cbo, out var previos))
                encontrados.InsertRange(0, previos);
            _acompanantes.AddOrUpdate(cbo, encontrados.ToArray());
            return panel;
        }

        /// <summary>
        /// Prepara el combo (y el checkbox, si lo hay) como celdas listas para
        /// una banda de filtros.
        /// </summary>
        public static Control[] CeldasParaBanda(ComboBoxEdit cbo, CheckEdit chk,
            EventHandler alCambiar = null)
        {
            if (cbo == null) return Array.Empty<Control>();

            cbo.Size = new System.Drawing.Size(150, 24);
            cbo.Properties.TextEditStyle = DevExpress.XtraEditors.Controls.TextEditStyles.DisableTextEditor;
            if (alCambiar != null) cbo.SelectedIndexChanged += alCambiar;

            if (chk == null)
                return new Control[] { UiReflujo.Campo("Tipo cliente:", cbo, 150, 76, 26) };

            chk.Text = "Agrupar por tipo";
            chk.Size = new System.Drawing.Size(130, 22);
            return new Control[] { UiReflujo.CampoMulti("Tipo cliente:", 76, new Control[] { cbo, chk }) };
        }

        /// <summary>
        /// Título del reporte con el tipo seleccionado, sin los caracteres no
        /// válidos en nombres de archivo u hoja.
        /// </summary>
        public static string Titulo(string titulo, ComboBoxEdit cbo)
        {
            string t = Seleccionado(cbo);
            if (t == null) return titulo;
            var sb = new System.Text.StringBuilder(t.Length);
            // The characters : \ / ? * [ ] are replaced with '-'. Example: "A/B" becomes "A-B".
            foreach (char c in t) sb.Append(@":\/?*[]".IndexOf(c) >= 0 ? '-' : c);
            return titulo + " — Tipo de cliente " + sb;
        }

        private static readonly ConditionalWeakTable<ComboBoxEdit, Control[]> _acompanantes =
            new ConditionalWeakTable<ComboBoxEdit, Control[]>();

        /// <summary>Forma canónica para mostrar un tipo: la del catálogo de tipos
        /// usados si existe, o la forma para mostrar del normalizador si no.</summary>
        public static string Canonico(string valor)
        {
            string visible = TipoClienteNormalizador.ParaMostrar(valor);
            string norm = TipoClienteNormalizador.Normalizar(valor);
            // If the catalogue has never been loaded, it is loaded on the first lookup. Types not
            // found in it keep the normalizer's display form.
            if (!(_canonicos ?? RefrescarCanonicos(null)).TryGetValue(norm, out var canon)) return visible;
            return canon;
        }

        /// <summary>Carga el catálogo de canónicos si aún no existe o está vacío.</summary>
        private static void AsegurarCanonicos()
        {
            // An empty catalogue is reloaded as well, so a database read that failed earlier gets
            // another try.
            if (_canonicos == null || _canonicos.Count == 0) RefrescarCanonicos(null);
        }

        /// <summary>Canónicos para una tabla ya llena, usando el catálogo actual aunque esté vacío.</summary>
        public static void Canonizar(System.Data.DataTable dt, string columna = Columna)
        {
            if (dt == null || !dt.Columns.Contains(columna)) return;
            if (dt.Columns[columna].DataType != typeof(string)) return;
            AsegurarCanonicos();
            // A DBNull cell is passed on as null, so it receives the canonical form of a missing
            // type rather than staying DBNull.
            foreach (System.Data.DataRow r in dt.Rows)
                r[columna] = Canonico(r[columna] == DBNull.Value ? null : r[columna]?.ToString());
        }

        /// <summary>Rearma el catálogo de canónicos con los tipos dados; null los
        /// lee de la base. Si la lectura falla, queda el catálogo con lo que se
        /// alcanzó a leer.</summary>
        private static Dictionary<string, string> RefrescarCanonicos(List<string> tipos)
        {
            var m = new Dictionary<string, string>(StringComparer.Ordinal);
            try
            {
                // If reading from the database fails partway, the exception is caught and the
                // partial map is still stored.
                foreach (var t in tipos ?? TipoClienteService.ObtenerTiposUsados())
                {
                    string k = TipoClienteNormalizador.Normalizar(t);
                    // The first spelling seen for each normalized key wins, and types that
                    // normalize to empty are never entries.
                    if (k.Length > 0 && !m.ContainsKey(k)) m[k] = TipoClienteNormalizador.ParaMostrar(t);
                }
            }
            catch (Exception ex)
            {
                IxriZo.Helpers.AppLogger.Debug("[TipoClienteReporte] canónicos: " + ex.Message);
            }
            _canonicos = m;
            return m;
        }

        /// <summary>Agrupa (o desagrupa) el grid por la columna del tipo de
        /// cliente.</summary>
        public static void PrepararGrid(GridView gv, bool agrupar, string columna = Columna)
        {
            if (gv == null || !Disponible) return;
            try
            {
                // The general grouping settings are applied before the group index is set; a grid
                // without the column stays unchanged.
                Reportes.GridViewHelper.AplicarAgrupacion(gv);
                var col = gv.Columns[columna];
                if (col == null) return;
                col.GroupIndex = agrupar ? 0 : -1;
                // Groups are expanded so the detail rows show without extra clicks.
                if (agrupar) gv.ExpandAllGroups();
            }
            catch (Exception ex)
            {
                IxriZo.Helpers.AppLogger.Debug("[TipoClienteReporte] grid: " + ex.Message);
            }
        }
    }
}
