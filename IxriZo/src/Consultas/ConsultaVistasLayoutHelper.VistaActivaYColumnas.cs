using System;
using System.Collections.Generic;
using System.Data;
using Microsoft.Data.SqlClient;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using DevExpress.XtraBars;
using DevExpress.XtraEditors;
using DevExpress.XtraEditors.Controls;
using DevExpress.XtraGrid;
using DevExpress.XtraGrid.Columns;
using DevExpress.XtraGrid.Views.Base;
using DevExpress.XtraGrid.Views.Grid;
using DevExpress.XtraPrinting;
using IxriZo.Core.Reportes;
using IxriZo.Helpers;

namespace IxriZo.Consultas
{
    public static partial class ConsultaVistasLayoutHelper
    {
        /// <summary>
        /// Pide el correo destinatario antes de armar el envío. Devuelve null si se canceló.
        /// Forma explícita (XtraForm + StartPosition.CenterParent) por confiabilidad con el manager.
        /// </summary>
        private static string PedirDestinatario(Form owner, string remitente)
        {
            using XtraForm f = new()
            {
                Text = "Enviar por correo",
                ClientSize = new System.Drawing.Size(500, 140),
                StartPosition = FormStartPosition.CenterParent,
                FormBorderStyle = FormBorderStyle.FixedDialog,
                MinimizeBox = false,
                MaximizeBox = false
            };
            LabelControl lbl = new() { Text = "Enviar a:", Location = new System.Drawing.Point(15, 25) };
            TextEdit txt = new() { Location = new System.Drawing.Point(85, 22), Size = new System.Drawing.Size(400, 22) };
            LabelControl lblRem = new()
            {
                Text = $"Remitente configurado: {remitente}",
                Location = new System.Drawing.Point(85, 55),
                Width = 400
            };
            SimpleButton btnOk = new() { Text = "Enviar", Location = new System.Drawing.Point(290, 100), Size = new System.Drawing.Size(95, 28), DialogResult = DialogResult.OK };
            SimpleButton btnCancel = new() { Text = "Cancelar", Location = new System.Drawing.Point(390, 100), Size = new System.Drawing.Size(95, 28), DialogResult = DialogResult.Cancel };

            f.Controls.AddRange(new Control[] { lbl, txt, lblRem, btnOk, btnCancel });
            f.AcceptButton = btnOk;
            f.CancelButton = btnCancel;

            while (true)
            {
                // The same dialog instance is shown again after a blank entry, so the typed text
                // is kept. It is disposed only when the method returns.
                DialogResult r = owner == null ? f.ShowDialog() : f.ShowDialog(owner);
                if (r != DialogResult.OK) return null;
                string dest = txt.Text.Trim();
                // The address is trimmed but not validated here. Any non-blank text is returned as
                // the recipient.
                if (dest.Length > 0) return dest;
                XtraMessageBox.Show(
                    "Indique el correo destinatario.",
                    "Enviar por correo",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Warning);
            }
        }

        /// <summary>
        /// Muestra la cantidad de registros visibles (con filtros aplicados) en el caption de la
        /// etiqueta. Usa el evento RowCountChanged del GridView: dispara al cargar, al filtrar y al
        /// limpiar.
        /// </summary>
        private static void CablearConteo(GridView gridView, System.Action<string> pintar)
        {
            // Texto del contador: registros visibles y el registro en el que está parado el usuario.
            System.Action pintarPendiente = () =>
            {
                // La nota de copia al portapapeles se lee en vivo al pintar.
                string copiado = IxriZo.Helpers.GridCopiarCeldaHelper.NotaPendiente(gridView);
                pintar(GridNavegacion.Texto(gridView, copiado));
            };

            // Both the row-count and the data-source events repaint, so the counter follows
            // reloads that swap the source without changing the row count, and vice versa.
            gridView.RowCountChanged += (_, _) => GridNavegacion.RefrescarAlFinalizar(gridView, pintarPendiente);
            gridView.DataSourceChanged += (_, _) => GridNavegacion.RefrescarAlFinalizar(gridView, pintarPendiente);
            // Después de cambiar un filtro se limpia el contador y se vuelve a pintar cuando el grid
            // ya trae las filas filtradas.
            gridView.ColumnFilterChanged += (_, _) =>
            {
                // Clearing first keeps the counter from showing the pre-filter count during the
                // 250 ms before the delayed repaint.
                pintar(GridNavegacion.CadenaVacia);
                // Task.Delay's continuation runs on a thread-pool thread, so the repaint is
                // marshalled back to the UI thread with BeginInvoke. If the view has lost its
                // GridControl, nothing is painted and the counter stays blank.
                System.Threading.Tasks.Task.Delay(250).ContinueWith(_ => gridView.GridControl?.BeginInvoke(new System.Action(() => pintarPendiente())));
            };

            // An initial paint keeps the caption from staying at "0 registros" when the data was
            // bound before wiring.
            pintarPendiente();
        }

        /// <summary>
        /// Agrega al MainMenu (barra superior) una etiqueta alineada a la derecha mostrando los
        /// registros del usuario. Usa la barra existente del formulario en vez de una propia para
        /// no invadir el área de la consulta.
        /// </summary>
        private static void AddCounterItem(GridView gridView, BarManager barManager)
        {
            // Reapertura: no duplicamos la etiqueta en la barra.
            if (barManager.Items.OfType<BarStaticItem>().Any(i => i.Name == CounterItemName)) return;

            BarStaticItem lbl = new()
            {
                Caption = "0 registros",
                Name = CounterItemName,
                Alignment = BarItemLinkAlignment.Right
            };
            barManager.Items.Add(lbl);

            // Prefiere el MainMenu (barra superior principal). Cae a la primera barra disponible si no hay.
            Bar bar = barManager.MainMenu ?? barManager.Bars.FirstOrDefault();
            // With no bar at all, the counter item stays registered with the manager but is
            // neither shown nor wired.
            if (bar == null) return;
            bar.AddItem(lbl);

            CablearConteo(gridView, texto => lbl.Caption = texto);
        }

        private static bool EsGridDeCaptura(GridView gridView)
        {
            // A view counts as a capture grid only when it is editable and not read-only. Either
            // flag alone marks it as a query view that may be reloaded.
            return !gridView.OptionsBehavior.ReadOnly && gridView.OptionsBehavior.Editable;
        }

        /// <summary>
        /// Canal único para exportar la vista activa a Excel. Devuelve false si la ventana no
        /// existe o no tiene una vista de consulta.
        /// </summary>
        public static bool ExportarVistaActiva(Form form)
        {
            // A disposed form is rejected before reflection reads fields from controls that have
            // already been released.
            if (form == null || form.IsDisposed) return false;
            GridView gv = ResolveGridView(form);
            if (gv == null) return false;
            ExportarExcel(form, gv);
            return true;
        }

        /// <summary>
        /// Canal único para Imprimir (mismo contrato que ExportarVistaActiva): abre la vista previa
        /// de la vista activa. Devuelve false si la ventana no tiene una vista de consulta.
        /// </summary>
        public static bool ImprimirVistaActiva(Form form)
        {
            if (form == null || form.IsDisposed) return false;
            GridView gv = ResolveGridView(form);
            if (gv == null) return false;
            MostrarVistaPrevia(form, gv);
            return true;
        }

        // -----------------------------------------------------------------
        // Refresco de vista activa
        // -----------------------------------------------------------------

        /// <summary>
        /// Recarga la consulta de una pantalla de consulta usando su método existente (el mismo que
        /// dispara el botón Buscar/Actualizar) o, en su defecto, el evento Click de su botón Buscar.
        /// </summary>
        public static bool RefrescarVistaActiva(Form form)
        {
            return RefrescarVistaActiva(form, out _);
        }

        /// <summary>Igual que <see cref="RefrescarVistaActiva(Form)"/>, indicando por qué no se refrescó.</summary>
        public static bool RefrescarVistaActiva(Form form, out string motivo)
        {
            motivo = string.Empty;
            if (form == null || form.IsDisposed)
            {
                motivo = "sin pantalla";
                return false;
            }

            // Anti rebote: una misma pantalla no se vuelve a cargar si lo fue en los últimos instantes.
            long ahora = Environment.TickCount64;
            // The debounce only applies to the same form, within MsEntreRefrescos milliseconds of
            // its last recorded refresh. It returns true without reloading, so callers see it as
            // handled.
            if (form == _ultimoRefrescado && ahora - _ultimoRefrescoTick < MsEntreRefrescos) return true;

            GridView gv = ResolveGridView(form);
            if (gv == null)
            {
                motivo = "no es consulta";
                return false;
            }
            // Las pantallas de captura no se recargan.
            if (EsGridDeCaptura(gv))
            {
                motivo = "captura";
                return false;
            }
            if (!IntentarRefrescar(form))
            {
                motivo = "sin camino";
                return false;
            }

            // The timestamp is stored only after a refresh path ran. This includes a path that
            // threw, because IntentarRefrescar reports that as success too. Forms rejected above
            // never start a debounce window.
            _ultimoRefrescado = form;
            _ultimoRefrescoTick = ahora;
            return true;
        }

        /// <summary>Refresca la vista sin que una excepción tire el evento.</summary>
        private static bool IntentarRefrescar(Form form)
        {
            try
            {
                // An exception thrown while choosing the path or running it is logged and counted
                // as success. So the caller gets no "sin camino" reason for it.
                Action m = CaminoDeRefresco(form);
                if (m == null) return false;
                m();
                return true;
            }
            catch (System.Exception ex)
            {
                AppLogger.Debug($"[ConsultaVistasLayoutHelper] refrescar {form.Name}: {ex.Message}");
                // El fallo queda en la bitácora y la pantalla se da por atendida.
                return true;
            }
        }

        /// <summary>El mismo criterio con el que se eligió el candidato, reusable en pruebas.</summary>
        internal static Action CaminoDeRefresco(Form form)
        {
            // Priority order is the IVistaRefrescable contract first, then the search button, then
            // methods found by reflection in MetodosDeConsulta order. The first match wins even if
            // a later one would also work.
            if (form is IVistaRefrescable vr) return vr.RefrescarVista;

            Action boton = BotonConsulta(form);
            if (boton != null) return boton;

            MethodInfo[] metodos = form.GetType().GetMethods(
                BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
            foreach ((string nombre, bool soloVoid) in MetodosDeConsulta)
            {
                // Only parameterless instance methods qualify, and soloVoid entries also require a
                // void return type. Overloads with parameters are ignored, so Invoke with null
                // arguments cannot get a count mismatch.
                MethodInfo cargar = metodos.FirstOrDefault(m =>
                    m.Name == nombre && m.GetParameters().Length == 0 && (!soloVoid || m.ReturnType == typeof(void)));
                // The returned delegate captures form and cargar, so it can be invoked later.
                // Exceptions from the invoked method come out wrapped in
                // TargetInvocationException.
                if (cargar != null) return () => cargar.Invoke(form, null);
            }
            return null;
        }

        /// <summary>Recorre los controles recursivamente, transparentando los contenedores DevExpress.</summary>
        private static System.Collections.Generic.IEnumerable<Control> RecorrerControles(Control raiz)
        {
            foreach (Control c in raiz.Controls)
            {
                yield return c;
                foreach (Control hijo in RecorrerControles(c)) yield return hijo;
            }
        }

        /// <summary>Lee los campos no públicos declarados en la ventana y en sus clases base propias.</summary>
        private static System.Collections.Generic.IEnumerable<FieldInfo> CamposDeLaVentana(Form form)
        {
            Type t = form.GetType();
            // The walk stops at the first DevExpress or System type, so fields of XtraForm, Form
            // and their bases are never scanned. Fields of the concrete form come before those of
            // its own base classes.
            while (t != null && !EsClaseDelMarco(t))
            {
                foreach (FieldInfo f in t.GetFields(
                    BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    yield return f;
                t = t.BaseType;
            }
        }

        private static bool EsClaseDelMarco(Type t)
        {
            string ns = t.Namespace ?? string.Empty;
            return ns.StartsWith("DevExpress", System.StringComparison.Ordinal)
                || ns.StartsWith("System", System.StringComparison.Ordinal);
        }

        /// <summary>
        /// Encuentra el GridView de la consulta escaneando por reflexión los campos del formulario.
        /// Conserva el orden en que están declarados: en las ventanas con varios grids (tarifario,
        /// impuestos), escoger "el primero" entre dos controles habría medido el grid equivocado.
        /// </summary>
        private static GridView ResolveGridView(Form form)
        {
            // The fields are materialized once because both searches below walk them. A loose
            // GridView field always wins over any GridControl field, even if the GridControl is
            // declared earlier.
            FieldInfo[] campos = CamposDeLaVentana(form).ToArray();

            // GridView suelto
            if (campos.FirstOrDefault(f => typeof(GridView).IsAssignableFrom(f.FieldType))?.GetValue(form) is GridView gvDirect)
                return gvDirect;

            // GridControl: primero su vista principal, y solo si no es de rejilla, la que sí lo sea.
            foreach (FieldInfo f in campos)
            {
                if (!typeof(GridControl).IsAssignableFrom(f.FieldType)) continue;
                if (f.GetValue(form) is not GridControl gridControl) continue;
                // MainView takes precedence. Another GridView from ViewCollection is used only
                // when the main view is not a GridView, for example a card or layout view.
                if (gridControl.MainView is GridView principal) return principal;
                if (gridControl.ViewCollection.OfType<GridView>().FirstOrDefault() is GridView alterna) return alterna;
            }
            return null;
        }

        private static BarManager ResolveBarManager(Form form)
        {
            return CamposDeLaVentana(form)
                .FirstOrDefault(f => typeof(BarManager).IsAssignableFrom(f.FieldType))?
                .GetValue(form) as BarManager;
        }

        /// <summary>True si el campo es algún tipo de password/hash/secreto y no debe aparecer en un reporte.</summary>
        private static bool EsColumnaSecreta(string fieldName)
        {
            // Null or blank names are never treated as secret. The suffix checks ignore case, so
            // "UsuarioPassword" and "tokenhash" match.
            if (string.IsNullOrWhiteSpace(fieldName)) return false;
            if (ColumnasSecretas.Contains(fieldName)) return true;
            return fieldName.EndsWith("Password", System.StringComparison.OrdinalIgnoreCase)
                || fieldName.EndsWith("Hash", System.StringComparison.OrdinalIgnoreCase)
                || fieldName.EndsWith("Secret", System.StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>True si la columna es ilegible en una cuadrícula: bloques binarios y documentos XML.</summary>
        private static bool EsColumnaIlegible(string fieldName, System.Type tipo)
        {
            // The byte[] type is checked before the name, so binary columns are hidden even with a
            // blank field name.
            if (tipo == typeof(byte[])) return true;
            if (string.IsNullOrWhiteSpace(fieldName)) return false;
            return fieldName.Equals("Foto", System.StringComparison.OrdinalIgnoreCase)
                || fieldName.Equals("Imagen", System.StringComparison.OrdinalIgnoreCase)
                || fieldName.Equals("Logo", System.StringComparison.OrdinalIgnoreCase)
                || fieldName.Equals("LayoutXML", System.StringComparison.OrdinalIgnoreCase)
                || fieldName.Equals("XMLTimbrado", System.StringComparison.OrdinalIgnoreCase)
                || fieldName.EndsWith("XML", System.StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Columnas que nunca deben asomarse en un reporte por defecto. Se ocultan y se retiran del
        /// Customization Form.
        /// </summary>
        private static void OcultarColumnasSecretas(GridView gridView)
        {
            foreach (GridColumn col in gridView.Columns.Cast<GridColumn>())
            {
                // Secret columns are hidden and also blocked from the customization form and
                // show/hide. The user cannot bring them back, unlike ids and unreadable columns.
                if (EsColumnaSecreta(col.FieldName ?? string.Empty))
                {
                    col.Visible = false;
                    col.OptionsColumn.ShowInCustomizationForm = false;
                    col.OptionsColumn.AllowShowHide = false;
                }
            }
        }

        /// <summary>
        /// Al armar el grid la primera vez oculta los ids técnicos y las columnas ilegibles;
        /// las vistas guardadas en BD por el usuario se respetan.
        /// </summary>
        private static void AplicarPreferenciaClaves(GridView gridView, bool hayVistaGuardada)
        {
            // A saved layout takes precedence, so ids and unreadable columns are hidden only on a
            // first layout without a stored view.
            if (gridView.Columns.Count == 0 || hayVistaGuardada) return;

            foreach (GridColumn col in gridView.Columns.Cast<GridColumn>())
            {
                string fieldName = col.FieldName ?? string.Empty;
                // Ids técnicos (IdX) y campos ilegibles por naturaleza (BLOB, XML) fuera del grid.
                if (EsColumnaIlegible(fieldName, col.ColumnType))
                {
                    col.Visible = false;
                    continue;
                }
                if (EsCampoId(fieldName))
                {
                    col.Visible = false;
                    continue;
                }
            }
        }

        private static bool EsCampoId(string fieldName) => PresentacionColumna.EsIdInterno(fieldName);

        private static bool EsCampoClave(string fieldName)
        {
            if (string.IsNullOrWhiteSpace(fieldName)) return false;
            return CamposClavePreferidos.Any(c =>
                fieldName.Equals(c, System.StringComparison.OrdinalIgnoreCase)
                || fieldName.EndsWith(c, System.StringComparison.OrdinalIgnoreCase)
                || fieldName.StartsWith(c, System.StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Engancha el evento CustomColumnDisplayText una sola vez por GridView para que
        /// las columnas IdX (int) se muestren con la clave del registro relacionado.
        /// CustomColumnDisplayText se dispara al renderizar y exportar; lo reutilizan
        /// ExportarExcel y MostrarVistaPrevia tanto en DataTable como IBindingList.
        /// </summary>
        private static void AdjuntarDisplayTextDeClaves(GridView gridView)
        {
            // HashSet.Add returns false for a view already registered, so the handler is attached
            // at most once per GridView no matter how often layout is applied.
            if (!AttachedGridViewDisplayText.Add(gridView)) return;

            gridView.CustomColumnDisplayText += (_, e) =>
            {
                try
                {
                    if (e?.Column == null) return;
                    string fn = e.Column.FieldName ?? string.Empty;
                    if (!EsCampoId(fn)) return;
                    if (e.Value == null || e.Value == System.DBNull.Value) return;

                    // En grids flat (DataTable), e.ListSourceRowIndex es el índice de la fila
                    // en el DataTable subyacente. En bind por IBindingList, el DataRow puede
                    // no estar disponible y la búsqueda devuelve null → no enriquecemos.
                    DataRow row = null;
                    // ListSourceRowIndex is a data-source index and must be converted to a row
                    // handle before GetDataRow. A negative index means there is no source row, and
                    // the value stays unchanged.
                    if (e.ListSourceRowIndex >= 0)
                        row = gridView.GetDataRow(gridView.GetRowHandle(e.ListSourceRowIndex));
                    // A null row means the source is not a DataTable, such as an IBindingList. In
                    // that case the raw id is displayed.
                    if (row == null) return;

                    string clave = ObtenerClaveRelacionada(row, fn);
                    if (!string.IsNullOrWhiteSpace(clave))
                        e.DisplayText = clave;
                }
                catch
                {
                    // Best effort: si algo sale mal, dejamos el valor original.
                }
            };
        }

        private static string ObtenerClaveRelacionada(DataRow row, string idFieldName)
        {
            string baseName = idFieldName;
            // Example: "IdCliente" becomes "Cliente", and "cliente_id" becomes "cliente". A bare
            // "Id" or "_id" keeps its name because of the length checks.
            if (baseName.StartsWith("Id", System.StringComparison.OrdinalIgnoreCase) && baseName.Length > 2)
                baseName = baseName.Substring(2);
            if (baseName.EndsWith("_id", System.StringComparison.OrdinalIgnoreCase) && baseName.Length > 3)
                baseName = baseName.Substring(0, baseName.Length - 3);

            string[] candidatos =
            {
                $"{baseName}Clave", $"Clave{baseName}",
                $"{baseName}Codigo", $"Codigo{baseName}",
                $"{baseName}Folio", $"Folio{baseName}",
                "Clave", "Codigo", "Código", "Folio",
                $"{baseName}Nombre", $"Nombre{baseName}",
                "Nombre"
            };

            // Candidates are tried in array order, and the first non-blank value wins. Specific
            // names like ClienteClave beat generic ones like Clave, and any code or folio beats a
            // name.
            foreach (string col in candidatos)
            {
                DataColumn dc = row.Table.Columns
                    .Cast<DataColumn>()
                    .FirstOrDefault(c => c.ColumnName.Equals(col, System.StringComparison.OrdinalIgnoreCase));
                if (dc == null) continue;

                object val = row[dc];
                if (val == null || val == System.DBNull.Value) continue;

                string s = System.Convert.ToString(val) ?? string.Empty;
                if (!string.IsNullOrWhiteSpace(s)) return s;
            }

            return string.Empty;
        }

        /// <summary>
        /// Para cada columna <c>IdX</c> (int) del DataSource cuya relación está en el catálogo
        /// (<see cref="CatalogoRelaciones"/>), agrega <c>XClave</c> y <c>XNombre</c> desde la BD.
        /// Muta el DataSource ya bindeado al GridView para que las nuevas columnas aparezcan
        /// al hacer <c>PopulateColumns()</c> al final del proceso.
        /// </summary>
        private static void EnriquecerDataSourceConClaves(GridView gridView)
        {
            DataTable dt = gridView.GridControl?.DataSource as DataTable;
            if (dt == null || dt.Rows.Count == 0) return;

            bool huboCambios = false;
            // The column list is copied because columns are added inside the loop. Enumerating the
            // live collection while adding to it would throw.
            foreach (DataColumn dc in dt.Columns.Cast<DataColumn>().ToList())
            {
                string fn = dc.ColumnName;
                if (!CatalogoRelaciones.TryGetValue(fn, out var rel)) continue;

                string colClave = ObtenerNombreColumnaRelacionada(fn, "Clave", dt);
                string colNombre = ObtenerNombreColumnaRelacionada(fn, "Nombre", dt);

                bool existeClave = dt.Columns.Cast<DataColumn>().Any(c => c.ColumnName.Equals(colClave, StringComparison.OrdinalIgnoreCase));
                bool existeNombre = dt.Columns.Cast<DataColumn>().Any(c => c.ColumnName.Equals(colNombre, StringComparison.OrdinalIgnoreCase));
                // When only one of the pair exists, both are still written below for matched ids,
                // so the existing column's values are overwritten.
                if (existeClave && existeNombre) continue;

                if (!existeClave) { dt.Columns.Add(colClave, typeof(string)); huboCambios = true; }
                if (!existeNombre) { dt.Columns.Add(colNombre, typeof(string)); huboCambios = true; }

                // The catalog is queried once per related column, not once per row.
                var map = CargarMapaRelacion(rel);
                foreach (DataRow row in dt.Rows)
                {
                    // Null ids and ids that fail Convert.ToInt32 are skipped. Ids missing from the
                    // map leave the new columns as DBNull.
                    if (row[fn] == System.DBNull.Value) continue;
                    int id;
                    try { id = System.Convert.ToInt32(row[fn]); } catch { continue; }
                    if (map.TryGetValue(id, out var claveNombre))
                    {
                        row[colClave] = claveNombre.Clave ?? string.Empty;
                        row[colNombre] = claveNombre.Nombre ?? string.Empty;
                    }
                }
            }

            // PopulateColumns runs only when the schema changed, so an untouched grid keeps its
            // current column objects.
            if (huboCambios)
                gridView.PopulateColumns();

            // Visibility is forced even without new columns, so relations that came already filled
            // from the query are also shown as key and name.
            ForzarVisibilidadColumnasClave(gridView, dt);
        }

        /// <summary>
        /// Para cada IdX enriquecido, oculta el IdX y muestra la clave y el nombre (este solo si
        /// algún registro lo trae), excepto los campos jerárquicos Familia/Subfamilia/Categoria,
        /// donde la clave se oculta y solo se muestra el Nombre.
        /// </summary>
        private static void ForzarVisibilidadColumnasClave(GridView gridView, DataTable dt)
        {
            foreach (DataColumn dc in dt.Columns.Cast<DataColumn>())
            {
                string fn = dc.ColumnName;
                if (!CatalogoRelaciones.TryGetValue(fn, out _)) continue;

                string colClave = ObtenerNombreColumnaRelacionada(fn, "Clave", dt);
                string colNombre = ObtenerNombreColumnaRelacionada(fn, "Nombre", dt);

                // Unlike ObtenerClaveRelacionada, only the "Id" prefix is stripped here, so the
                // hierarchy check compares names such as "Familia" from "IdFamilia".
                string baseName = fn.StartsWith("Id", System.StringComparison.OrdinalIgnoreCase) && fn.Length > 2
                    ? fn.Substring(2)
                    : fn;

                var idCol = gridView.Columns[fn];
                if (idCol != null) idCol.Visible = false;

                var claveCol = gridView.Columns[colClave];
                bool jerarquico = baseName.Equals("Familia", System.StringComparison.OrdinalIgnoreCase)
                    || baseName.Equals("Subfamilia", System.StringComparison.OrdinalIgnoreCase)
                    || baseName.Equals("Categoria", System.StringComparison.OrdinalIgnoreCase);
                if (claveCol != null)
                {
                    claveCol.Visible = !jerarquico;
                    claveCol.Caption = PresentacionColumna.Titulo(colClave);
                }

                var nombreCol = gridView.Columns[colNombre];
                if (nombreCol != null)
                {
                    // For Familia, Subfamilia and Categoria, the name is always shown, since it
                    // replaces the hidden key. For other relations it is shown only if some row
                    // has a non-blank name.
                    bool tieneNombre = jerarquico
                        || dt.AsEnumerable().Any(r => r.Table.Columns.Contains(colNombre)
                                                   && r[colNombre] != System.DBNull.Value
                                                   && !string.IsNullOrWhiteSpace(System.Convert.ToString(r[colNombre])));
                    nombreCol.Visible = tieneNombre;
                    nombreCol.Caption = PresentacionColumna.Titulo(colNombre);
                }
            }
        }

        private static string ObtenerNombreColumnaRelacionada(string idFieldName, string sufijo, DataTable dt)
        {
            string baseName = idFieldName;
            if (baseName.StartsWith("Id", System.StringComparison.OrdinalIgnoreCase) && baseName.Length > 2)
                baseName = baseName.Substring(2);

            string candidato = baseName + sufijo;
            DataColumn match = dt.Columns.Cast<DataColumn>()
                .FirstOrDefault(c => c.ColumnName.Equals(candidato, System.StringComparison.OrdinalIgnoreCase));
            // The existing column's actual casing is returned so gridView.Columns lookups match
            // it. Otherwise the plain baseName + suffix is used, for example "IdMarca" gives
            // "MarcaClave".
            return match?.ColumnName ?? candidato;
        }

        private static Dictionary<int, (string Clave, string Nombre)> CargarMapaRelacion((string Tabla, string IdPK, string ClavePK, string NombrePK) rel)
        {
            var map = new Dictionary<int, (string, string)>();
            try
            {
                using (SqlConnection conn = SqlConnectionFactory.OpenNew())
                using (SqlCommand cmd = new($"SELECT [{rel.IdPK}], [{rel.ClavePK}], [{rel.NombrePK}] FROM [{rel.Tabla}]", conn))
                using (SqlDataReader rd = cmd.ExecuteReader())
                {
                    while (rd.Read())
                    {
                        // Null and non-positive ids are skipped. If an id repeats, the last row
                        // read wins.
                        int id = rd.IsDBNull(0) ? 0 : System.Convert.ToInt32(rd.GetValue(0));
                        if (id <= 0) continue;
                        string clave = rd.IsDBNull(1) ? string.Empty : (System.Convert.ToString(rd.GetValue(1)) ?? string.Empty);
                        string nombre = rd.IsDBNull(2) ? string.Empty : (System.Convert.ToString(rd.GetValue(2)) ?? string.Empty);
                        map[id] = (clave, nombre);
                    }
                }
            }
            catch
            {
                // Best effort: si no se puede leer un catálogo, queda map vacío y la columna
                // Id simplemente no se enriquece.
            }
            return map;
        }
    }
}
