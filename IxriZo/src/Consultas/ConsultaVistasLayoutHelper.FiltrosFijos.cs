/*
 * Handles the fixed filters saved with a user's grid view, and builds the grid's right-click menu.
 * The filters are stored as a JSON list of FiltroFijo entries. DescribirFiltrosFijos turns that
 * JSON into readable lines. AplicarFiltrosFijos turns it into DevExpress criteria, joins them with
 * AND and locks them on the GridView. EditarFiltrosFijos and CapturarFiltroFijo edit the list in
 * modal dialogs and return new JSON for the caller to store. AddPopupMenu connects the grid to
 * saving, exporting, copying and switching views. HeredadosYPendientes builds a header map from
 * the user's package and the grid's pending header edits.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DevExpress.Data.Filtering;
using DevExpress.Utils;
using DevExpress.XtraBars;
using DevExpress.XtraEditors;
using DevExpress.XtraEditors.Controls;
using DevExpress.XtraGrid;
using DevExpress.XtraGrid.Columns;
using DevExpress.XtraGrid.Views.Base;
using DevExpress.XtraGrid.Views.Grid;
using DevExpress.XtraGrid.Views.Grid.ViewInfo;
using IxriZo.Helpers;
using IxriZo.Reportes;
using Newtonsoft.Json;
using ColumnasRejilla = IxriZo.Helpers.ColumnasRejilla;

namespace IxriZo.Consultas
{
    /// <summary>Handlers de la rejilla: guardado/selección de vistas por usuario y exportación.</summary>
    public static partial class ConsultaVistasLayoutHelper
    {
        /// <summary>
        /// Convierte un valor del JSON de la vista a un objeto tipado para asignarlo con SetRowCellValue.
        /// Devuelve null si no se puede convertir: un null se salta la celda en vez de guardar basura.
        /// </summary>
        private static object? ConvertirValorColumna(Type? tipo, string s)
        {
            // Blank input gives null, so the caller leaves the cell unchanged instead of storing
            // an empty value.
            if (string.IsNullOrWhiteSpace(s)) return null;

            // An unknown column type is treated as string, and a Nullable type is unwrapped, so an
            // int? column parses as int.
            var tipoBase = tipo == null ? typeof(string) : (Nullable.GetUnderlyingType(tipo) ?? tipo);
            // Dates and numbers use the current culture, so "1,5" parses as 1.5 only where the
            // comma is the decimal separator.
            var cultura = System.Globalization.CultureInfo.CurrentCulture;

            try
            {
                if (tipoBase == typeof(string)) return s;
                if (tipoBase == typeof(bool))
                {
                    // The comparison ignores case and surrounding spaces, and any unrecognised
                    // text gives false rather than null: "No" and "abc" both give false.
                    var v = s.Trim().ToLowerInvariant();
                    return v == "1" || v == "true" || v == "sí" || v == "si" || v == "verdadero" || v == "x";
                }
                if (tipoBase == typeof(DateTime)) return DateTime.Parse(s, cultura);
                if (tipoBase == typeof(Guid)) return Guid.Parse(s);
                // All integer types are parsed as long and then narrowed. NumberStyles.Integer
                // rejects "1.5", and a value out of range for the target, such as "300" for byte,
                // throws. In both cases the catch returns null.
                if (tipoBase == typeof(int) || tipoBase == typeof(long) || tipoBase == typeof(short) || tipoBase == typeof(byte))
                    return Convert.ChangeType(long.Parse(s, System.Globalization.NumberStyles.Integer, cultura), tipoBase);
                // Parsed as decimal with NumberStyles.Any, which accepts thousands separators and
                // currency symbols. Converting that decimal to float or double can lose precision.
                if (tipoBase == typeof(decimal) || tipoBase == typeof(double) || tipoBase == typeof(float))
                    return Convert.ChangeType(decimal.Parse(s, System.Globalization.NumberStyles.Any, cultura), tipoBase);

                // Any other type goes through IConvertible. A type that cannot convert from a
                // string throws, and the catch returns null.
                return Convert.ChangeType(s, tipoBase, cultura);
            }
            catch
            {
                // Valor irrepresentable para la columna (p. ej. "abc" en un número): se deja la celda sin tocar.
                return null;
            }
        }

        /// <summary>
        /// Searches OperadoresFiltro one entry at a time. An unknown key is returned as it is, so a
        /// stored operator missing from the table still shows as its raw key.
        /// </summary>
        private static string TextoOperador(string clave)
        {
            foreach (var op in OperadoresFiltro)
                if (op.Clave == clave) return op.Texto;
            return clave;
        }

        /// <summary>
        /// Builds one of three shapes. "vacio" shows no value. "entre" always shows the literal
        /// word instead of the table text, for example Campo "Total", Valor "10", Valor2 "20" gives
        /// "Total  ·  entre  10  y  20". Every other operator shows one value.
        /// </summary>
        private static string DescribirFiltro(FiltroFijo f)
        {
            if (f.Operador == "vacio") return $"{f.Campo}  ·  {TextoOperador(f.Operador)}";
            if (f.Operador == "entre") return $"{f.Campo}  ·  entre  {f.Valor}  y  {f.Valor2}";
            return $"{f.Campo}  ·  {TextoOperador(f.Operador)}  ·  {f.Valor}";
        }

        /// <summary>Texto legible de los filtros fijos de una vista guardada, para mostrarlo al
        /// usuario. Devuelve una lista vacía si no hay filtros fijos, o null cuando
        /// <paramref name="json"/> exista pero no se pueda leer.</summary>
        public static IReadOnlyList<string>? DescribirFiltrosFijos(string? json)
        {
            // No JSON means no filters, so the result is an empty list and not null.
            if (string.IsNullOrWhiteSpace(json)) return Array.Empty<string>();
            try
            {
                // The JSON literal "null" deserializes to null and also becomes an empty list.
                var filtros = JsonConvert.DeserializeObject<List<FiltroFijo>>(json) ?? new();
                // Entries without a column name are dropped, the same ones AplicarFiltrosFijos
                // skips, so the text matches what is applied.
                return filtros.Where(f => !string.IsNullOrWhiteSpace(f.Campo)).Select(DescribirFiltro).ToList();
            }
            catch (Exception ex)
            {
                // Unreadable JSON is logged and reported as null, so callers can tell a damaged
                // value apart from "no filters".
                IxriZo.Helpers.AppLogger.Debug("[ConsultaVistasLayoutHelper] filtros fijos ilegibles: " + ex.Message);
                return null;
            }
        }

        /// <summary>Aplica a la vista los filtros fijos guardados con ella: el usuario ya
        /// encuentra la rejilla filtrada al abrir, sin armar el filtro cada vez.</summary>
        public static void AplicarFiltrosFijos(GridView gridView, string? json)
        {
            // A missing grid or empty JSON leaves the view exactly as it was.
            if (gridView == null || string.IsNullOrWhiteSpace(json)) return;
            try
            {
                var filtros = JsonConvert.DeserializeObject<List<FiltroFijo>>(json);
                if (filtros == null || filtros.Count == 0) return;

                CriteriaOperator? criterio = null;
                foreach (var f in filtros)
                {
                    if (string.IsNullOrWhiteSpace(f.Campo)) continue;
                    // The column indexer looks the name up by FieldName, so a filter saved with a
                    // column's caption would not match here.
                    var col = gridView.Columns[f.Campo]; // por FieldName
                    if (col == null) continue;           // columna que este usuario no tiene: se omite
                    // A missing operator falls back to "contiene" and missing values become empty
                    // strings. The out value from ConstruirCriterioColumna is discarded.
                    var crit = ConstruirCriterioColumna(col, f.Operador ?? "contiene",
                        f.Valor ?? string.Empty, f.Valor2 ?? string.Empty, out _);
                    if (crit == null) continue;
                    // The criteria are chained with AND as a left-nested tree: three filters a, b,
                    // c become And(And(a, b), c).
                    criterio = criterio == null ? crit : CriteriaOperator.And(criterio, crit);
                }
                // When no filter produced a criterion, the grid keeps its current filter and
                // filtering stays enabled.
                if (criterio == null) return;

                // This replaces any filter already active. Filtering and the filter panel are then
                // turned off, so the user cannot edit or clear the fixed criteria from the grid.
                gridView.ActiveFilterCriteria = criterio;
                gridView.OptionsCustomization.AllowFilter = false;
                gridView.OptionsView.ShowFilterPanelMode = DevExpress.XtraGrid.Views.Base.ShowFilterPanelMode.Never;
            }
            catch (Exception ex)
            {
                // Bad JSON or a failure while building criteria is only logged, and the view opens
                // without fixed filters.
                IxriZo.Helpers.AppLogger.Debug("[ConsultaVistasLayoutHelper] filtros fijos: " + ex.Message);
            }
        }

        /// <summary>
        /// Captura los filtros fijos de la vista con un diálogo propio.
        /// Devuelve el JSON a guardar con la vista, "" si no queda ninguno, o
        /// null si el usuario canceló (entonces no se toca lo ya guardado).
        /// </summary>
        public static string? EditarFiltrosFijos(Form owner, IReadOnlyList<string> columnas, string? jsonActual)
        {
            // Existing JSON that cannot be read starts the editor empty without warning. Pressing
            // Aceptar then replaces the stored value with the new list.
            var lista = new List<FiltroFijo>();
            if (!string.IsNullOrWhiteSpace(jsonActual))
            {
                try { lista = JsonConvert.DeserializeObject<List<FiltroFijo>>(jsonActual) ?? new(); }
                catch { lista = new(); }
            }

            XtraForm dlg = new XtraForm
            {
                Text = "Filtros fijos de la vista",
                ClientSize = new System.Drawing.Size(500, 320),
                StartPosition = System.Windows.Forms.FormStartPosition.CenterParent,
                FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog,
                MaximizeBox = false,
                MinimizeBox = false
            };

            var lbl = new LabelControl { Text = "Estos filtros se aplican automáticamente al abrir la vista:", Location = new System.Drawing.Point(14, 12), AutoSizeMode = LabelAutoSizeMode.None, Size = new System.Drawing.Size(470, 20) };
            var lst = new ListBoxControl { Location = new System.Drawing.Point(14, 38), Size = new System.Drawing.Size(360, 240) };
            // Rebuilds the whole list box from lista, so list box index i always matches lista[i].
            // Quitar depends on that.
            void Refrescar()
            {
                lst.Items.Clear();
                foreach (var f in lista) lst.Items.Add(DescribirFiltro(f));
            }
            Refrescar();

            var btnAgregar = new SimpleButton { Text = "Agregar…", Location = new System.Drawing.Point(384, 38), Size = new System.Drawing.Size(100, 30) };
            btnAgregar.Click += (_, _) =>
            {
                // The capture dialog is owned by this editor. A null result means the user
                // cancelled, and the list is left unchanged.
                var nuevo = CapturarFiltroFijo(dlg, columnas);
                if (nuevo != null) { lista.Add(nuevo); Refrescar(); }
            };
            var btnQuitar = new SimpleButton { Text = "Quitar", Location = new System.Drawing.Point(384, 74), Size = new System.Drawing.Size(100, 30) };
            btnQuitar.Click += (_, _) =>
            {
                var i = lst.SelectedIndex;
                // With nothing selected SelectedIndex is -1, and the bounds check turns the click
                // into a no-op.
                if (i >= 0 && i < lista.Count) { lista.RemoveAt(i); Refrescar(); }
            };

            // Setting DialogResult on these buttons makes ShowDialog close with that result
            // without a click handler.
            var btnAceptar = new SimpleButton { Text = "Aceptar", Location = new System.Drawing.Point(300, 286), Size = new System.Drawing.Size(90, 28), DialogResult = System.Windows.Forms.DialogResult.OK };
            var btnCancelar = new SimpleButton { Text = "Cancelar", Location = new System.Drawing.Point(396, 286), Size = new System.Drawing.Size(90, 28), DialogResult = System.Windows.Forms.DialogResult.Cancel };
            dlg.Controls.AddRange(new System.Windows.Forms.Control[] { lbl, lst, btnAgregar, btnQuitar, btnAceptar, btnCancelar });
            dlg.AcceptButton = btnAceptar;
            dlg.CancelButton = btnCancelar;

            try
            {
                // Cancelling or closing the window returns null, which tells the caller to keep
                // what is stored.
                if (dlg.ShowDialog(owner) != System.Windows.Forms.DialogResult.OK) return null;
                // An emptied list returns "" instead of null, so the caller can tell "remove all
                // fixed filters" apart from "cancelled".
                return lista.Count == 0 ? string.Empty : JsonConvert.SerializeObject(lista);
            }
            finally { dlg.Dispose(); }
        }

        /// <summary>Diálogo para capturar UN filtro fijo: columna + operador + valor(es).</summary>
        private static FiltroFijo? CapturarFiltroFijo(Form owner, IReadOnlyList<string> columnas)
        {
            // A null column list is treated as empty, and the user can still type a column name.
            columnas ??= Array.Empty<string>();

            XtraForm dlg = new XtraForm
            {
                Text = "Agregar filtro fijo",
                ClientSize = new System.Drawing.Size(444, 176),
                StartPosition = System.Windows.Forms.FormStartPosition.CenterParent,
                FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog,
                MaximizeBox = false,
                MinimizeBox = false
            };

            var lblCol = new LabelControl { Text = "Columna:", Location = new System.Drawing.Point(14, 20), AutoSizeMode = LabelAutoSizeMode.None, Size = new System.Drawing.Size(80, 20) };
            // This combo keeps its text editor, so a column not in the list can be typed. Aceptar
            // reads cmbCol.Text, not the selected index.
            var cmbCol = new ComboBoxEdit { Location = new System.Drawing.Point(100, 17), Size = new System.Drawing.Size(324, 24) };
            foreach (var c in columnas) cmbCol.Properties.Items.Add(c);
            if (columnas.Count > 0) cmbCol.SelectedIndex = 0;

            var lblOp = new LabelControl { Text = "Condición:", Location = new System.Drawing.Point(14, 56), AutoSizeMode = LabelAutoSizeMode.None, Size = new System.Drawing.Size(80, 20) };
            var cmbOp = new ComboBoxEdit { Location = new System.Drawing.Point(100, 53), Size = new System.Drawing.Size(200, 24) };
            // The operator combo cannot be edited and is filled in OperadoresFiltro order, so
            // SelectedIndex maps straight to an OperadoresFiltro entry.
            cmbOp.Properties.TextEditStyle = TextEditStyles.DisableTextEditor;
            foreach (var op in OperadoresFiltro) cmbOp.Properties.Items.Add(op.Texto);

            var lblVal = new LabelControl { Text = "Valor:", Location = new System.Drawing.Point(14, 92), AutoSizeMode = LabelAutoSizeMode.None, Size = new System.Drawing.Size(80, 20) };
            var txtVal = new TextEdit { Location = new System.Drawing.Point(100, 89), Size = new System.Drawing.Size(324, 24) };
            var lblY = new LabelControl { Text = "y", Location = new System.Drawing.Point(258, 92), Visible = false };
            var txtVal2 = new TextEdit { Location = new System.Drawing.Point(276, 89), Size = new System.Drawing.Size(148, 24), Visible = false };

            cmbOp.SelectedIndexChanged += (_, _) =>
            {
                if (cmbOp.SelectedIndex < 0) return;
                var clave = OperadoresFiltro[cmbOp.SelectedIndex].Clave;
                bool mostrarY = clave == "entre";
                bool vacio = clave == "vacio";
                lblY.Visible = mostrarY;
                txtVal2.Visible = mostrarY;
                txtVal.Enabled = !vacio;
                // At width 150 the first box ends at x=250, leaving room for the "y" label at 258
                // and the second box at 276.
                txtVal.Width = mostrarY ? 150 : 324;  // valor + la "y" + segundo valor caben en la fila
            };
            // Set after the handler is attached, so the handler runs once and lays out the fields
            // for the first operator.
            cmbOp.SelectedIndex = 0;

            // No DialogResult is set on this button, so the form stays open until the Click
            // handler has checked the input.
            var btnAceptar = new SimpleButton { Text = "Aceptar", Location = new System.Drawing.Point(248, 132), Size = new System.Drawing.Size(85, 30) };
            btnAceptar.Appearance.BackColor = System.Drawing.Color.FromArgb(0, 122, 204);
            btnAceptar.Appearance.ForeColor = System.Drawing.Color.White;
            btnAceptar.Appearance.Options.UseBackColor = true;
            btnAceptar.Appearance.Options.UseForeColor = true;

            // Captured by the Aceptar handler. It stays null if the dialog is cancelled or closed.
            FiltroFijo? resultado = null;
            btnAceptar.Click += (_, _) =>
            {
                // Checks run in order: column, then first value unless the operator is "vacio",
                // then second value for "entre". Each failure shows a warning and keeps the dialog
                // open.
                if (cmbOp.SelectedIndex < 0) return;
                var campo = (cmbCol.Text ?? string.Empty).Trim();
                if (campo.Length == 0)
                {
                    XtraMessageBox.Show("Elija o escriba una columna.", "Filtros fijos", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Warning);
                    return;
                }
                var op = OperadoresFiltro[cmbOp.SelectedIndex].Clave;
                if (op != "vacio" && string.IsNullOrWhiteSpace(txtVal.Text))
                {
                    XtraMessageBox.Show("Escriba un valor.", "Filtros fijos", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Warning);
                    return;
                }
                if (op == "entre" && string.IsNullOrWhiteSpace(txtVal2.Text))
                {
                    XtraMessageBox.Show("Escriba ambos valores del rango.", "Filtros fijos", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Warning);
                    return;
                }
                resultado = new FiltroFijo
                {
                    Campo = campo,
                    Operador = op,
                    Valor = op == "vacio" ? null : txtVal.Text,
                    Valor2 = op == "entre" ? txtVal2.Text : null
                };
                // The result must be set before Close so that ShowDialog returns OK.
                dlg.DialogResult = System.Windows.Forms.DialogResult.OK;
                dlg.Close();
            };
            var btnCancelar = new SimpleButton { Text = "Cancelar", Location = new System.Drawing.Point(339, 132), Size = new System.Drawing.Size(85, 30), DialogResult = System.Windows.Forms.DialogResult.Cancel };

            dlg.Controls.AddRange(new System.Windows.Forms.Control[] { lblCol, cmbCol, lblOp, cmbOp, lblVal, txtVal, lblY, txtVal2, btnAceptar, btnCancelar });
            // Because it is the AcceptButton, pressing Enter runs the same validation as clicking
            // Aceptar.
            dlg.AcceptButton = btnAceptar;
            dlg.CancelButton = btnCancelar;

            try
            {
                dlg.ShowDialog(owner);
                // The ShowDialog result is ignored. resultado is non-null only when validation
                // passed.
                return resultado;
            }
            finally { dlg.Dispose(); }
        }

        private static void AddPopupMenu(GridView gridView, BarManager barManager, VistasService vistasService, int usuarioId, string formulario)
        {
            // Evita la suscripción repetida al popup de la rejilla entre aperturas de esta vista.
            if (!AttachedPopupMenu.Add(gridView)) return;

            // Menú propio de columnas; la personalización sigue disponible como ítem "Columnas…".
            GridAccionesHelper.MenuPropio(gridView);

            // The menu is rebuilt on every right-click, so the view list and its check marks show
            // the state at that moment.
            gridView.GridControl.MouseUp += (_, e) =>
            {
                if (e.Button != System.Windows.Forms.MouseButtons.Right) return;
                // Sin datos y sin columnas: no abrir un menú de vistas vacío.
                if (gridView.RowCount <= 0 && gridView.Columns.Count == 0) return;
                // Every menu item belongs to barManager, which must be the BarManager of the same
                // form.
                var menu = new PopupMenu(barManager);

                var actualizarItem = new BarButtonItem(barManager, "Actualizar (F5)");
                actualizarItem.ItemClick += (s, ev) => RefrescarConAviso(gridView.GridControl?.FindForm());

                var columnasItem = new BarButtonItem(barManager, "Columnas…");
                columnasItem.ItemClick += (s, ev) => IxriZo.Helpers.ColumnasRejilla.Abrir(gridView, gridView.GridControl?.FindForm());

                var guardarVistaItem = new BarButtonItem(barManager, "Guardar Vista");
                guardarVistaItem.ItemClick += (s, ev) => ConAviso(gridView.GridControl?.FindForm(), "No fue posible guardar la vista.",
                    () => GuardarVistaUsuario(gridView, vistasService, usuarioId, formulario));

                var exportarItem = new BarButtonItem(barManager, "Exportar a Excel");
                exportarItem.ItemClick += (s, ev) => ExportarExcel(gridView.GridControl?.FindForm(), gridView);

                var previewItem = new BarButtonItem(barManager, "Vista Previa");
                previewItem.ItemClick += (s, ev) => MostrarVistaPrevia(gridView.GridControl?.FindForm(), gridView);

                var emailItem = new BarButtonItem(barManager, "Enviar por Email");
                emailItem.ItemClick += (s, ev) => EnviarPorEmail(gridView.GridControl?.FindForm(), gridView);

                var restablecerVistaItem = new BarButtonItem(barManager, "Restablecer Vista");
                restablecerVistaItem.ItemClick += (s, ev) => RestablecerVistaOriginal(gridView.GridControl?.FindForm(), gridView, vistasService, usuarioId, formulario);

                // The current screen cursor position is converted to grid client coordinates
                // before hit testing, instead of using e.Location.
                var ptoGrid = gridView.GridControl.PointToClient(System.Windows.Forms.Control.MousePosition);
                GridHitInfo hitInfo = gridView.CalcHitInfo(ptoGrid);

                // Click derecho sobre fila/celda: actualizar el foco de la fila para que las
                // acciones (copiar, actualizar ficha…) actúen sobre la fila del click.
                if (hitInfo.InRowCell && hitInfo.RowHandle >= 0)
                {
                    gridView.FocusedRowHandle = hitInfo.RowHandle;
                    if (hitInfo.Column != null)
                        gridView.FocusedColumn = hitInfo.Column;
                }

                var copiarCeldaItem = new BarButtonItem(barManager, "Copiar celda");
                copiarCeldaItem.ItemClick += (s, ev) => IxriZo.Reportes.GridAccionesHelper.CopiarCelda(gridView);

                var copiarFilaItem = new BarButtonItem(barManager, "Copiar renglón");
                copiarFilaItem.ItemClick += (s, ev) => IxriZo.Reportes.GridAccionesHelper.CopiarRenglon(gridView);

                var copiarConEncItem = new BarButtonItem(barManager, "Copiar con encabezados");
                copiarConEncItem.ItemClick += (s, ev) => IxriZo.Reportes.GridAccionesHelper.CopiarSeleccion(gridView, conEncabezados: true);

                var graficarItem = new BarButtonItem(barManager, "Graficar…");
                graficarItem.ItemClick += (s, ev) => GraficaConsultaUi.Alternar(gridView.GridControl?.FindForm(), gridView);

                menu.AddItem(actualizarItem);
                // BeginGroup draws a separator before the copy group and before the column and
                // view group.
                menu.AddItem(copiarCeldaItem).BeginGroup = true;
                menu.AddItem(copiarFilaItem);
                menu.AddItem(copiarConEncItem);
                menu.AddItem(columnasItem).BeginGroup = true;
                menu.AddItem(guardarVistaItem);
                menu.AddItem(exportarItem);
                menu.AddItem(previewItem);
                menu.AddItem(emailItem);
                menu.AddItem(graficarItem);
                menu.AddItem(restablecerVistaItem);

                // Cambio de vista + eliminar, según la ventana dueña.
                System.Windows.Forms.Form? duenoPopup = gridView.GridControl?.FindForm();
                if (duenoPopup != null)
                {
                    var vistaMenu = new BarSubItem(barManager, "Vista");
                    // Returns the saved views for this form and the id of the active one. A null
                    // id means no saved view is active.
                    var (vistasMenu, idActivoMenu) = OpcionesDeVista(duenoPopup, formulario);
                    foreach (var (idVista, nombreVista) in vistasMenu)
                    {
                        // Only the option whose id equals the active id is shown checked.
                        var opcion = new BarCheckItem(barManager, idVista == idActivoMenu)
                        {
                            Caption = nombreVista
                        };
                        // Each handler receives its own copy of the view's id and name for
                        // CambiarDeVista.
                        int? idElegido = idVista; string nom = nombreVista;
                        opcion.ItemClick += (s, ev) => CambiarDeVista(duenoPopup, formulario, idElegido, nom);
                        vistaMenu.AddItem(opcion);
                    }
                    // "Eliminar esta vista" appears only when a saved view is active, so there is
                    // always a target to delete.
                    if (idActivoMenu.HasValue)
                    {
                        var eliminarVista = new BarButtonItem(barManager, "Eliminar esta vista");
                        eliminarVista.ItemClick += (s, ev) => EliminarVistaActual(duenoPopup, formulario);
                        vistaMenu.AddItem(eliminarVista).BeginGroup = true;
                    }
                    menu.AddItem(vistaMenu);
                }

                // Shown at the cursor's screen position, the same point used for the hit test.
                menu.ShowPopup(System.Windows.Forms.Control.MousePosition);
            };
        }

        private static void GuardarVistaUsuario(GridView gridView, VistasService vistasService, int usuarioId, string formulario)
        {
            // A grid with no columns has no layout to save, so the user gets a message instead of
            // the save flow.
            if (gridView.Columns.Count == 0)
            {
                XtraMessageBox.Show("No hay datos para guardar la vista.", "Información", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Information);
                return;
            }

            System.Windows.Forms.Form? form = gridView.GridControl?.FindForm();
            // A grid that is not on a form returns silently, because GuardarVistaFlujo needs the
            // owning form.
            if (form == null) return;

            GuardarVistaFlujo(form, gridView, vistasService, usuarioId, formulario);
        }

        /// <summary>Encabezados heredados del paquete (<paramref name="claveBase"/>) según el
        /// <paramref name="subclave"/> guardado, fusionados con los pendientes de la rejilla;
        /// los pendientes prevalecen.</summary>
        internal static IReadOnlyDictionary<string, string> HeredadosYPendientes(
            System.Windows.Forms.Form form, string claveBase, GridView vista, string? subclave, int usuarioId)
        {
            // The package is loaded with a new VistasService instance, and EncabezadosDe selects
            // the headers stored under the given subclave.
            var heredados = PaqueteDe(form, claveBase, usuarioId, new VistasService()).EncabezadosDe(subclave);
            // Ordinal comparison makes the keys case-sensitive, so "Total" and "total" are
            // separate entries.
            var merged = new Dictionary<string, string>(StringComparer.Ordinal);
            // The result holds exactly the pairs that ConPendientes returns. When it returns null,
            // the method returns an empty dictionary, not the inherited headers.
            if (ColumnasRejilla.ConPendientes(vista, heredados) is { } pend)
                foreach (var kv in pend) merged[kv.Key] = kv.Value;   // frescos prevalecen
            return merged;
        }
    }
}
