using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows.Forms;
using DevExpress.Utils;
using DevExpress.XtraEditors;
using DevExpress.XtraGrid;
using DevExpress.XtraGrid.Columns;
using DevExpress.XtraGrid.Views.Base;
using DevExpress.XtraGrid.Views.Grid;
using DevExpress.XtraTreeList;
using DevExpress.XtraTreeList.Columns;
using DevExpress.XtraTreeList.Nodes;

namespace IxriZo.Helpers
{
    /// <summary>
    /// Desplazamiento horizontal en las rejillas (GridView de DevExpress, TreeList y DataGridView)
    /// aunque sigan con el ancho automatico de columnas prendido.
    ///
    /// Con ancho automatico las columnas se encogen hasta caber en el viewport y el texto se corta. La
    /// solucion: subir el minimo de las columnas ELASTICAS a su ancho natural (encabezado y filas de
    /// muestra), acotado a un techo que escala con el DPI y nunca por debajo del minimo original. Cuando
    /// la suma de minimos rebasa el viewport, aparece la barra de desplazamiento.
    ///
    /// Logica aparte por control:
    ///  - GridControl (DevExpress): por cada GridView; ancho natural con CalcColumnBestWidth limitado a
    ///    FilasMuestra filas.
    ///  - TreeList (DevExpress.XtraTreeList): mide el texto de los nodos de muestra; la primera columna
    ///    visible suma la indentacion por nivel y la casilla de seleccion.
    ///  - DataGridView de System.Windows.Forms: solo las columnas Fill; ancho preferido del encabezado y
    ///    de las celdas visibles.
    /// Cada rejilla guarda una firma de su estado y solo se recalcula cuando esta cambia.
    /// </summary>
    public static class DesplazamientoRejillas
    {
        // Filas muestreadas para el ancho natural de las columnas elasticas. El techo en px de 96 ppp
        // escala con el DPI actual de la rejilla.
        public const int FilasMuestra = 80;
        public const int TechoPx96 = 400;
        /// <summary>
        /// Counts grids hooked for the first time. It is never decremented.
        /// </summary>
        private static int _enganchadas;

        // Estado por rejilla; la tabla no mantiene vivas a las rejillas.
        private static readonly ConditionalWeakTable<object, Estado> _estados = new();

        /// <summary>Número de rejillas engancadas (diagnóstico).</summary>
        public static int Enganchadas => _enganchadas;

        /// <summary>
        /// Recorre el árbol de controles y engancha todas las rejillas encontradas. Enganchar tres veces es
        /// inofensivo: el estado vive por rejilla.
        /// </summary>
        public static void Asegurar(Control raiz)
        {
            // Disposed controls are skipped, since their children may no longer be usable.
            if (raiz == null || raiz.IsDisposed) return;
            foreach (Control c in raiz.Controls)
            {
                if (c is GridControl gc)
                {
                    foreach (var gv in VistasDe(gc)) Enganchar(gv);
                    continue;
                }

                // A grid's children are not searched further once it is hooked.
                if (c is TreeList tl) { Enganchar(tl); continue; }
                if (c is DataGridView dgv) { Enganchar(dgv); continue; }

                // Los paneles, tabs y contenedores engloban a las rejillas: se recorren tambien.
                if (c.HasChildren) Asegurar(c);
            }
        }

        private static IEnumerable<GridView> VistasDe(GridControl gc)
        {
            // A HashSet keeps the MainView from being hooked twice when it also appears in Views.
            var vistas = new HashSet<GridView>();
            if (gc.MainView is GridView principal) vistas.Add(principal);
            try
            {
                foreach (BaseView v in gc.Views)
                    if (v is GridView g) vistas.Add(g);
            }
            catch { /* colección no iterable: con el MainView alcanza */ }
            return vistas;
        }

        // ———————————————————————————— GridView (DevExpress) ————————————————————————————

        public static void Enganchar(GridView gv)
        {
            if (gv == null) return;
            // Hooking again only reruns the check. Handlers are attached just once per grid.
            if (!_estados.TryGetValue(gv, out var est))
            {
                est = new Estado();
                _estados.Add(gv, est);
                _enganchadas++;
                // Clearing the signature forces a full pass even when the data source instance is
                // the same object. The signature hashes only its identity, so refilled contents
                // would otherwise look unchanged.
                gv.DataSourceChanged += delegate { est.Firma = string.Empty; Programar(gv); };
                // Rows come and go constantly, but the signature only records whether there are
                // zero rows or some. This reschedules only when the count crosses zero or
                // something else in the signature moved.
                gv.RowCountChanged += delegate { if (FirmaGrid(gv) != est.Firma) { est.Firma = string.Empty; Programar(gv); } };
                gv.ColumnPositionChanged += delegate { Programar(gv); };
            }
            Revisar(gv, est);
        }

        /// <summary>
        /// Reparte en un BeginInvoke, fuera de los eventos de la rejilla: el diferido corre despues de que
        /// termina el cambio. Si la rejilla aun no tiene handle, revisa directo.
        /// </summary>
        private static void Programar(GridView gv)
        {
            // Pendiente merges a burst of events into one deferred check per grid. Any event
            // arriving while one is queued is dropped.
            if (!_estados.TryGetValue(gv, out var est) || est.Pendiente) return;
            var gc = gv.GridControl;
            if (gc == null || gc.IsDisposed) return;
            // Without a handle, BeginInvoke cannot queue work, so the check runs synchronously
            // instead.
            if (!gc.IsHandleCreated) { Revisar(gv, est); return; }
            est.Pendiente = true;
            try
            {
                gc.BeginInvoke(new Action(() =>
                {
                    // The flag is cleared before Revisar, so events raised by Revisar's own
                    // changes can queue a new check.
                    est.Pendiente = false;
                    if (!gc.IsDisposed) Revisar(gv, est);
                }));
            }
            catch
            {
                // If BeginInvoke throws, the flag is cleared. Otherwise the grid would stay marked
                // pending and never be scheduled again.
                est.Pendiente = false;
            }
        }

        private static void Revisar(GridView gv, Estado est)
        {
            try
            {
                var firma = FirmaGrid(gv);
                if (firma == est.Firma) return;
                Aplicar(gv, est);
                // Signature is recomputed after Aplicar because Aplicar changes MinWidth and
                // scroll visibility, which are both part of the signature. Storing the earlier
                // value would make the next check see a difference and apply again.
                est.Firma = FirmaGrid(gv);
            }
            catch (Exception ex)
            {
                // No romper la pantalla: cede al comportamiento de siempre. Solo diagnostico.
                AppLogger.Debug($"[DesplazamientoRejillas] GridView {gv.Name}: {ex.Message}");
                // On failure, store the current signature so later events with an unchanged state
                // do not retry and log the same error each time. The inner catch keeps a second
                // failure from escaping.
                try { est.Firma = FirmaGrid(gv); } catch { }
            }
        }

        /// <summary>
        /// Example: "53012|A|AutoAuto|1|Nombre:120,Precio:60". This is the data source identity,
        /// auto width, scroll modes, whether rows exist, and each visible column with its minimum.
        /// A null source hashes the shared empty string, so every null source gives the same value.
        /// </summary>
        private static string FirmaGrid(GridView gv) =>
            $"{RuntimeHelpers.GetHashCode(gv.DataSource ?? string.Empty)}|{(gv.OptionsView.ColumnAutoWidth ? "A" : "F")}|{gv.HorzScrollVisibility}{gv.VertScrollVisibility}|{(gv.DataRowCount > 0 ? "1" : "0")}|" +
            string.Join(",", gv.VisibleColumns.Select(c => c.FieldName + ":" + c.MinWidth));

        private static void Aplicar(GridView gv, Estado est)
        {
            // Never oculta la barra; Auto la prende solo cuando de verdad desborda.
            if (gv.HorzScrollVisibility == DevExpress.XtraGrid.Views.Base.ScrollVisibility.Never)
                gv.HorzScrollVisibility = DevExpress.XtraGrid.Views.Base.ScrollVisibility.Auto;
            if (gv.VertScrollVisibility == DevExpress.XtraGrid.Views.Base.ScrollVisibility.Never)
                gv.VertScrollVisibility = DevExpress.XtraGrid.Views.Base.ScrollVisibility.Auto;

            // Scroll visibility is fixed above even when auto width is off. The width work only
            // applies when columns are squeezed into the viewport.
            if (!gv.OptionsView.ColumnAutoWidth) return; // sin ancho automatico no hay nada que repartir

            // FixedWidth columns keep their own width and take no part in the distribution.
            var elasticas = gv.VisibleColumns.Where(c => !c.OptionsColumn.FixedWidth).ToList();
            if (elasticas.Count == 0) return;

            int techo = Escalar(TechoPx96, gv.GridControl);
            var natural = new Dictionary<GridColumn, int>();
            int bfmrc = gv.OptionsView.BestFitMaxRowCount;
            // A negative BestFitMaxRowCount means no limit. In that case, or above FilasMuestra,
            // it is capped to 80 rows just for measuring, so large tables are not fully scanned.
            bool puseTope = bfmrc < 0 || bfmrc > FilasMuestra;
            try
            {
                if (puseTope) gv.OptionsView.BestFitMaxRowCount = FilasMuestra;
                foreach (var c in elasticas) natural[c] = gv.CalcColumnBestWidth(c);
            }
            finally
            {
                // The caller's BestFitMaxRowCount is restored even if CalcColumnBestWidth throws.
                if (puseTope) gv.OptionsView.BestFitMaxRowCount = bfmrc;
            }

            gv.BeginUpdate();
            try
            {
                foreach (var c in elasticas)
                {
                    // Example at 96 ppp: original minimum 20, natural 530, ceiling 400 gives 400.
                    // At 144 ppp the ceiling is 600, so the result is 530.
                    int piso = Piso(est, c, c.MinWidth, natural[c], techo);
                    // Assigning only when the value differs avoids needless layout and column
                    // change events.
                    if (c.MinWidth != piso) c.MinWidth = piso;
                }
            }
            finally { gv.EndUpdate(); }
        }

        // ————————————————————————————————————— TreeList —————————————————————————————————

        public static void Enganchar(TreeList tl)
        {
            if (tl == null) return;
            if (!_estados.TryGetValue(tl, out var est))
            {
                est = new Estado();
                _estados.Add(tl, est);
                _enganchadas++;
                tl.DataSourceChanged += delegate { est.Firma = string.Empty; Programar(tl); };
                tl.NodesReloaded += delegate { est.Firma = string.Empty; Programar(tl); };
                // ColumnChanged and ColumnPositionChanged do not clear the signature. They only
                // reapply when the column list or minimums in the signature actually differ.
                tl.ColumnChanged += delegate { Programar(tl); };
                tl.ColumnPositionChanged += delegate { Programar(tl); };
            }
            Revisar(tl, est);
        }

        private static void Programar(TreeList tl)
        {
            if (!_estados.TryGetValue(tl, out var est) || est.Pendiente || tl.IsDisposed) return;
            if (!tl.IsHandleCreated) { Revisar(tl, est); return; }
            est.Pendiente = true;
            try
            {
                tl.BeginInvoke(new Action(() =>
                {
                    est.Pendiente = false;
                    if (!tl.IsDisposed) Revisar(tl, est);
                }));
            }
            catch
            {
                est.Pendiente = false;
            }
        }

        private static void Revisar(TreeList tl, Estado est)
        {
            try
            {
                var firma = FirmaArbol(tl);
                if (firma == est.Firma) return;
                Aplicar(tl, est);
                est.Firma = FirmaArbol(tl);
            }
            catch (Exception ex)
            {
                // No romper la pantalla: cede al comportamiento de siempre. Solo diagnostico.
                AppLogger.Debug($"[DesplazamientoRejillas] TreeList {tl.Name}: {ex.Message}");
                try { est.Firma = FirmaArbol(tl); } catch { }
            }
        }

        private static string FirmaArbol(TreeList tl) =>
            $"{RuntimeHelpers.GetHashCode(tl.DataSource ?? string.Empty)}|{(tl.OptionsView.AutoWidth ? "A" : "F")}|{tl.HorzScrollVisibility}{tl.VertScrollVisibility}|{(tl.Nodes.Count > 0 ? "1" : "0")}|" +
            string.Join(",", tl.VisibleColumns.Select(c => c.FieldName + ":" + c.MinWidth));

        private static void Aplicar(TreeList tl, Estado est)
        {
            if (tl.HorzScrollVisibility == DevExpress.XtraTreeList.ScrollVisibility.Never)
                tl.HorzScrollVisibility = DevExpress.XtraTreeList.ScrollVisibility.Auto;
            if (tl.VertScrollVisibility == DevExpress.XtraTreeList.ScrollVisibility.Never)
                tl.VertScrollVisibility = DevExpress.XtraTreeList.ScrollVisibility.Auto;

            if (!tl.OptionsView.AutoWidth) return;

            var visibles = tl.VisibleColumns.Cast<TreeListColumn>().ToList();
            var elasticas = visibles.Where(c => !c.OptionsColumn.FixedWidth).ToList();
            if (elasticas.Count == 0) return;

            int techo = Escalar(TechoPx96, tl);
            int relleno = Escalar(18, tl);
            // Falls back to the control's font when the row appearance has none.
            var fuente = tl.Appearance.Row.GetFont() ?? tl.Font;
            // La primera columna visible lleva la indentacion del arbol.
            TreeListColumn colArbol = visibles.OrderBy(c => c.VisibleIndex).FirstOrDefault();

            // Muestra compartida de nodos, en el orden del arbol.
            var muestra = new List<TreeListNode>();
            void Juntar(TreeListNodes nodos)
            {
                foreach (TreeListNode n in nodos)
                {
                    // Depth-first collection stops at FilasMuestra nodes. Each recursion level
                    // rechecks the count, so the cap holds across nested levels.
                    if (muestra.Count >= FilasMuestra) return;
                    muestra.Add(n);
                    if (n.HasChildren) Juntar(n.Nodes);
                }
            }
            Juntar(tl.Nodes);

            var natural = new Dictionary<TreeListColumn, int>();
            foreach (var c in elasticas)
            {
                // The header's best width is the starting value, so a column with no nodes still
                // fits its caption.
                int ancho = c.GetHeaderBestWidth();
                foreach (var n in muestra)
                {
                    // relleno adds 18 design px of cell padding to the raw text width. A null
                    // display text counts as empty.
                    int w = TextRenderer.MeasureText(n.GetDisplayText(c) ?? string.Empty, fuente).Width + relleno;
                    // The tree column also holds indent and checkbox. Example: a node at Level 2
                    // with TreeLevelWidth 18 adds 3 × 18 = 54 px, plus 20 scaled px when
                    // checkboxes show.
                    if (c == colArbol) w += (n.Level + 1) * tl.TreeLevelWidth + (tl.OptionsView.ShowCheckBoxes ? Escalar(20, tl) : 0);
                    if (w > ancho) ancho = w;
                }
                natural[c] = ancho;
            }

            tl.BeginUpdate();
            try
            {
                foreach (var c in elasticas)
                {
                    int piso = Piso(est, c, c.MinWidth, natural[c], techo);
                    if (c.MinWidth != piso) c.MinWidth = piso;
                }
            }
            finally { tl.EndUpdate(); }
        }

        // ——————————————————————————— DataGridView (WinForms normal) ———————————————————————

        public static void Enganchar(DataGridView dgv)
        {
            if (dgv == null) return;
            if (!_estados.TryGetValue(dgv, out var est))
            {
                est = new Estado();
                _estados.Add(dgv, est);
                _enganchadas++;
                dgv.DataSourceChanged += delegate { est.Firma = string.Empty; Programar(dgv); };
                dgv.DataBindingComplete += delegate { est.Firma = string.Empty; Programar(dgv); };
                dgv.ColumnAdded += delegate { Programar(dgv); };
                dgv.ColumnStateChanged += delegate { Programar(dgv); };
                // Like the GridView case, this only reschedules when the row count crosses zero or
                // the signature otherwise changed.
                dgv.RowsAdded += delegate { if (FirmaWin(dgv) != est.Firma) { est.Firma = string.Empty; Programar(dgv); } };
                dgv.RowsRemoved += delegate { if (FirmaWin(dgv) != est.Firma) { est.Firma = string.Empty; Programar(dgv); } };
            }
            Revisar(dgv, est);
        }

        private static void Programar(DataGridView dgv)
        {
            if (!_estados.TryGetValue(dgv, out var est) || est.Pendiente || dgv.IsDisposed) return;
            if (!dgv.IsHandleCreated) { Revisar(dgv, est); return; }
            est.Pendiente = true;
            try
            {
                dgv.BeginInvoke(new Action(() =>
                {
                    est.Pendiente = false;
                    if (!dgv.IsDisposed) Revisar(dgv, est);
                }));
            }
            catch
            {
                est.Pendiente = false;
            }
        }

        private static void Revisar(DataGridView dgv, Estado est)
        {
            try
            {
                var firma = FirmaWin(dgv);
                if (firma == est.Firma) return;
                Aplicar(dgv, est);
                est.Firma = FirmaWin(dgv);
            }
            catch (Exception ex)
            {
                // No romper la pantalla: cede al comportamiento de siempre. Solo diagnostico.
                AppLogger.Debug($"[DesplazamientoRejillas] DataGridView {dgv.Name}: {ex.Message}");
                try { est.Firma = FirmaWin(dgv); } catch { }
            }
        }

        private static string FirmaWin(DataGridView dgv) =>
            $"{RuntimeHelpers.GetHashCode(dgv.DataSource ?? string.Empty)}|{dgv.AutoSizeColumnsMode}|{dgv.ScrollBars}|{(dgv.RowCount > 0 ? "1" : "0")}|" +
            string.Join(",", dgv.Columns.Cast<DataGridViewColumn>().Where(c => c.Visible).Select(c => c.Name + ":" + c.InheritedAutoSizeMode + ":" + c.MinimumWidth));

        private static void Aplicar(DataGridView dgv, Estado est)
        {

            // Forces both bars, since DataGridView only shows them when content overflows.
            if (dgv.ScrollBars != ScrollBars.Both)
                dgv.ScrollBars = ScrollBars.Both;

            // Solo las columnas Fill reparten el ancho; las demas ya salen con el suyo.
            var llenas = dgv.Columns.Cast<DataGridViewColumn>()
                .Where(c => c.Visible && c.InheritedAutoSizeMode == DataGridViewAutoSizeColumnMode.Fill)
                .ToList();
            // Columns with other auto-size modes already take their own width and are not touched.
            if (llenas.Count == 0) return; // sin columnas Fill no hay nada que repartir

            int techo = Escalar(TechoPx96, dgv);
            foreach (var c in llenas)
            {
                // The natural width is the larger of the header and the currently displayed cells.
                // The cells are measured only when rows exist.
                int natural = Math.Max(
                    c.GetPreferredWidth(DataGridViewAutoSizeColumnMode.ColumnHeader, true),
                    dgv.RowCount > 0 ? c.GetPreferredWidth(DataGridViewAutoSizeColumnMode.DisplayedCellsExceptHeader, true) : 0);
                // 2 is the smallest MinimumWidth a DataGridViewColumn accepts, so a computed floor
                // of 0 or 1 is raised.
                int piso = Math.Max(2, Piso(est, c, c.MinimumWidth, natural, techo));
                if (c.MinimumWidth != piso) c.MinimumWidth = piso;
            }
        }

        // ——————————————————————————————— Sin minimos propios en el guardado ———————————————

        /// <summary>
        /// Corre el guardado con los minimos de las columnas devueltos a los originales y despues vuelve a
        /// poner los actuales, aun si el guardado falla. Si la rejilla nunca se enganchó corre directo:
        /// no hay minimos propios que quitar.
        /// </summary>
        public static void SinMinimosPropios(object rejilla, Action guardar)
        {
            if (guardar == null) return;
            // With no state, this grid's minimums were never raised, so the save runs as is.
            if (rejilla == null || !_estados.TryGetValue(rejilla, out var est)) { guardar(); return; }

            var puestos = new List<(object Col, int Minimo)>();
            void Devolver(object columna, int actual, Action<int> poner)
            {
                // Columns never measured have no recorded original, and those already at it need
                // no change. Both are skipped, so only changed columns get restored.
                if (!est.MinimoOriginal.TryGetValue(columna, out var caja) || caja.Valor == actual) return;
                puestos.Add((columna, actual));
                poner(caja.Valor);
            }

            if (rejilla is GridView gv)
                foreach (GridColumn c in gv.Columns)
                    Devolver(c, c.MinWidth, v => c.MinWidth = v);
            else if (rejilla is TreeList tl)
                foreach (TreeListColumn c in tl.Columns)
                    Devolver(c, c.MinWidth, v => c.MinWidth = v);
            else if (rejilla is DataGridView dgv)
                foreach (DataGridViewColumn c in dgv.Columns)
                    Devolver(c, c.MinimumWidth, v => c.MinimumWidth = v);

            try { guardar(); }
            finally
            {
                // Restores the raised minimums in finally, so a failed save still leaves the grid
                // scrolling as before.
                foreach (var (col, min) in puestos)
                {
                    if (col is GridColumn g) g.MinWidth = min;
                    else if (col is TreeListColumn t) t.MinWidth = min;
                    else if (col is DataGridViewColumn d) d.MinimumWidth = min;
                }
            }
        }

        // ———————————————————————————————— piso común ————————————————————————————————

        /// <summary>
        /// Piso de una columna: su ancho natural acotado al techo, nunca por debajo del minimo original.
        /// El original se captura la primera vez que se ve la columna y se conserva tal cual.
        /// </summary>
        private static int Piso(Estado est, object columna, int minimoActual, int natural, int techo)
        {
            // The original is captured once, on first sight, and is never updated afterwards.
            // Later raised minimums are not mistaken for the original. The weak table lets removed
            // columns be collected.
            if (!est.MinimoOriginal.TryGetValue(columna, out var original))
            {
                original = new CajaEntero(minimoActual);
                est.MinimoOriginal.Add(columna, original);
            }
            // CalcularPiso never returns less than the original, even when the natural width or
            // ceiling is smaller.
            return CalcularPiso(original.Valor, natural, techo);
        }

        /// <summary>El mayor entre el mínimo original y el natural acotado a [0, techo].</summary>
        public static int CalcularPiso(int minimoOriginal, int natural, int techo) =>
            Math.Max(minimoOriginal, Math.Min(Math.Max(natural, 0), techo));

        /// <summary>Px de diseño (96 ppp) a los ppp actuales de la rejilla.</summary>
        private static int Escalar(int px96, Control c)
        {
            int ppp = 96;
            // The DPI is read only once a handle exists (through its Graphics: Mono has no
            // DeviceDpi). Before that, and on any error, 96 is assumed.
            try { if (c != null && c.IsHandleCreated) { using var g = c.CreateGraphics(); ppp = (int)g.DpiX; } } catch { }
            // Example: 400 design px at 120 ppp gives 400 × 120 / 96 = 500. At 144 ppp it gives
            // 600.
            return (int)Math.Round(px96 * ppp / 96.0);
        }

        private sealed class CajaEntero { public CajaEntero(int v) { Valor = v; } public int Valor { get; } }

        private sealed class Estado
        {
            public bool Pendiente;
            public string Firma = string.Empty;
            /// <summary>
            /// Keyed by column object, so columns with the same name in different grids never share
            /// an original.
            /// </summary>
            public readonly ConditionalWeakTable<object, CajaEntero> MinimoOriginal = new();
        }
    }
}
