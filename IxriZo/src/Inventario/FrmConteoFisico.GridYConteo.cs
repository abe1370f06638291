/*
 * Builds the physical-count grid and handles the edits, filters, progress line, button states,
 * count creation and saving for the count shown in the form. ConfigurarGrid lays out the columns
 * over _dtConteo. GridViewConteo_CellValueChanged turns each captured quantity into a signed
 * difference against system stock, mirrors it to the entry unit and refreshes the statistics.
 * btnNuevoConteo_Click writes a new count header and its lines to ConteosInventario and
 * ConteoInventarioDetalle in one transaction, then reloads the detail. The handlers share
 * _dtConteo, _idConteoActual, _estadoConteoActual and _ultimoGuardado, and editability follows
 * whether the state is exactly "Abierto".
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Linq;
using Microsoft.Data.SqlClient;
using System.Windows.Forms;
using DevExpress.XtraEditors;
using DevExpress.XtraGrid.Columns;
using DevExpress.XtraGrid.Views.Base;
using DevExpress.XtraGrid.Views.Grid;
using DevExpress.Utils;
using IxriZo.Configuracion;
using IxriZo.Core.Datos;
using IxriZo.Core.Inventario;
using IxriZo.Helpers;

namespace IxriZo.Inventario
{
    /// <summary>
    /// Captura de inventario físico.
    /// Tablas: ConteosInventario / ConteoInventarioDetalle
    /// </summary>
    public partial class FrmConteoFisico : DevExpress.XtraEditors.XtraForm
    {
        // ═════════════════════════════════════════════════════════════════════════
        // GRID
        // ═════════════════════════════════════════════════════════════════════════

        private void ConfigurarGrid()
        {
            // Columns are cleared and the three handlers detached before anything else. Each call
            // to ConfigurarGrid then rebuilds the layout from scratch, and each handler ends up
            // attached once instead of gaining an extra subscription per call.
            gridViewConteo.Columns.Clear();
            gridViewConteo.RowCellStyle -= GridViewConteo_RowCellStyle;
            gridViewConteo.CellValueChanged -= GridViewConteo_CellValueChanged;
            // Revertir la suscripción del editor de unidad (se vuelve a suscribir al final)
            gridViewConteo.ShowingEditor -= GridConteo_ShowingEditorUnidad;

            // Columnas previas a «Cantidad Contada»: identificación del artículo
            if (_dtConteo.Columns.Contains("Ubicacion"))
                AgregarColumna("Ubicacion", "Ubicación", 90, readOnly: true, format: "");
            // Clave and Nombre are always added, while Ubicacion and Talla only appear when the
            // loaded table has those columns, so the layout follows the shape of the query that
            // filled _dtConteo.
            AgregarColumna("Clave", "Clave", 80, readOnly: true, format: "");
            AgregarColumna("Nombre", "Nombre / Descripción", 280, readOnly: true, format: "");
            if (_dtConteo.Columns.Contains("Talla"))
                AgregarColumna("Talla", "Talla", 70, readOnly: true, format: "");

            // Columnas de captura y cálculo: van después de Ubicación/Clave/Nombre/Talla
            AgregarColumna("ExistenciaSistema", "Sistema", 110, readOnly: true, format: "N4");

            // Columnas de captura
            AgregarColumna("CantidadContada", "Cantidad Contada", 130,
                readOnly: _estadoConteoActual != "Abierto",
                format: "N4");

            // 2da unidad espejo: EDITABLE. Captura-salida y captura-entrada son ALTERNATIVAS:
            // tipear en una deja la otra calculada (EspejoDesdeSalida / EspejoDesdeEntrada).
            if (_hayUnidadEntradaEnConteo)
            {
                // The entry-unit name is a read-only label; only the quantity beside it can be
                // typed, and only while the count state is exactly "Abierto".
                AgregarColumna(ColUnidadEntrada, "Unidad entrada", 100, readOnly: true, format: "");
                AgregarColumna(ColContadoEntrada, "Contado (entrada)", 120,
                    readOnly: _estadoConteoActual != "Abierto",
                    format: "N4");
            }

            // Diferencia: + si sobra mercancía (al aplicar, la Existencia del sistema SUBE) y
            // − si falta (la Existencia BAJA). Así el usuario puede llevar el cálculo a mano y
            // comparar contra el Excel sin invertir el signo.
            AgregarColumna("Diferencia", "Sobra (+) / Falta (−)", 130, readOnly: true,
                format: "+#,##0.####;-#,##0.####;0");

            // The tooltip is set by looking the column up again, because AgregarColumna returns
            // nothing; the null check skips it if the column was not created.
            var colDif = gridViewConteo.Columns.ColumnByFieldName("Diferencia");
            if (colDif != null)
                colDif.ToolTip = "Contado menos sistema. + sobra mercancía (entra al aplicar); " +
                                 "− falta (sale al aplicar).";

            // Columnas de 2da unidad VISIBLE: solo existen en conteos con captura auxiliar.
            if (_dtConteo.Columns.Contains("CantidadContadaAuxiliar"))
            {
                // The auxiliary system stock is always read-only, and the auxiliary counted
                // quantity follows the same "Abierto" rule as the main quantity.
                AgregarColumna("ExistenciaSistemaAuxiliar", "Sistema (aux.)", 110, readOnly: true,
                    format: "N4");
                AgregarColumna("CantidadContadaAuxiliar", "Contado (aux.)", 120,
                    readOnly: _estadoConteoActual != "Abierto",
                    format: "N4");
            }

            // Las columnas de 2da pasada van después de Diferencia.
            AgregarColumnasSegundaPasada();

            // IdDetalle oculta (para operaciones internas)
            var colId = gridViewConteo.Columns.AddField("IdDetalle");
            // Added with AddField directly rather than AgregarColumna, so it gets no caption,
            // width or visible index; it stays bound to the row for code that needs the detail id.
            colId.Visible = false;
            colId.OptionsColumn.ReadOnly = true;

            // Handlers are reattached only after every column exists, so building the layout
            // cannot fire them.
            gridViewConteo.RowCellStyle += GridViewConteo_RowCellStyle;
            gridViewConteo.CellValueChanged += GridViewConteo_CellValueChanged;
            gridViewConteo.ShowingEditor += GridConteo_ShowingEditorUnidad;

            // Runs last, once the final column set and handlers are in place, so whatever it
            // changes works on the finished layout.
            AplicarModoSegundaCaptura();
        }

        private void AgregarColumna(string field, string caption, int width,
            bool readOnly, string format)
        {
            // Each new column's VisibleIndex is the current column count minus one, so columns
            // appear left to right in the order of the AgregarColumna calls.
            var col = gridViewConteo.Columns.AddField(field);
            col.Caption = caption;
            col.Width = width;
            col.OptionsColumn.ReadOnly = readOnly;
            col.Visible = true;
            col.VisibleIndex = gridViewConteo.Columns.Count - 1;
            // An empty format leaves the default text display. Any other value switches to numeric
            // formatting; for example "N4" shows 12.5 as 12.5000 with the current culture's
            // separators.
            if (!string.IsNullOrEmpty(format))
            {
                col.DisplayFormat.FormatType = FormatType.Numeric;
                col.DisplayFormat.FormatString = format;
            }
        }

        private void GridViewConteo_RowCellStyle(object sender, RowCellStyleEventArgs e)
        {
            // Every cell first goes through PintarCeldaUnidadEntrada; only cells of the Diferencia
            // column go on to the difference highlighting.
            PintarCeldaUnidadEntrada(e);
            if (e.Column?.FieldName != "Diferencia") return;
            var row = gridViewConteo.GetDataRow(e.RowHandle);
            if (row == null) return;
            // Rows without a counted quantity are left unpainted even if Diferencia holds a value,
            // and a zero difference keeps the default look.
            if (row["Diferencia"] == DBNull.Value || row["CantidadContada"] == DBNull.Value) return;
            decimal dif = Convert.ToDecimal(row["Diferencia"]);
            if (dif == 0) return;

            // Toda diferencia se resalta en color de alerta y negritas.
            e.Appearance.ForeColor = ColorSemantico.Alerta;
            // FontStyleDelta adds bold on top of the existing font instead of replacing it, and
            // the Use flags below make the grid apply these appearance values.
            e.Appearance.FontStyleDelta = FontStyle.Bold;
            e.Appearance.Options.UseForeColor = true;
            e.Appearance.Options.UseFont = true;
        }

        // Eventos del grid

        private void GridViewConteo_CellValueChanged(object sender, CellValueChangedEventArgs e)
        {
            // Guarda de reentrada: las columnas espejo de otra unidad se asignan por código
            // con este mismo patrón, y NO deben re-disparar el ciclo (recálculo/modal rollos).
            if (_suprimirEspejoUnidad) return;

            // If the handle maps to no DataRow the event is ignored.
            var row = gridViewConteo.GetDataRow(e.RowHandle);
            if (row == null) return;

            // The header title is refreshed for any edited column, before the branching on which
            // column changed.
            ActualizarTituloEncabezado();

            // Captura en «Contado (entrada)»: se espeja a la unidad de salida.
            if (e.Column?.FieldName == ColContadoEntrada)
            {
                // Edits in the entry-unit column only run the mirroring and return here, so the
                // difference, statistics and roll steps below are not run by this handler for that
                // column.
                EspejoDesdeEntrada(row, e.Value);
                return;
            }

            // Solo reaccionar si cambió CantidadContada
            if (e.Column?.FieldName != "CantidadContada") return;

            // The mirrored value in the other unit is set before the difference is computed.
            EspejoDesdeSalida(row);

            // Calcular diferencia sobre la cantidad del sistema. SIGNO: contado − sistema, así
            // sale + si SOBRA mercancía y − si FALTA (al aplicar, sobra sube la existencia y
            // falta la baja).
            if (e.Value != null && e.Value != DBNull.Value)
            {
                // Worked sign: counted 8 against system 10 gives −2 (missing, stock goes down on
                // apply); counted 12 gives +2. Clearing the cell sets Diferencia to DBNull, so the
                // row is again treated as not counted.
                decimal contada = Convert.ToDecimal(e.Value);
                decimal sistema = Convert.ToDecimal(row["ExistenciaSistema"]);
                row["Diferencia"] = contada - sistema;
            }
            else
            {
                row["Diferencia"] = DBNull.Value;
            }

            // Statistics are recomputed over the whole table after every quantity change.
            ActualizarEstadisticas();

            // Si el artículo es por rollo/caja y se capturó la cantidad, abrir gestión de rollos
            if (e.Value != null && e.Value != DBNull.Value && EsArticuloPorRollo(row))
            {
                // The typed quantity is passed as the total for the roll screen.
                decimal totalRollos = Convert.ToDecimal(e.Value);
                // Diferir para que el grid termine de procesar el evento antes de abrir el modal
                BeginInvoke(new System.Action(() => AbrirConteoRollos(row, totalRollos)));
            }
        }

        private void GridConteo_DoubleClick(object sender, EventArgs e)
        {
            // Double-click does nothing until a count is loaded and a warehouse is selected.
            if (!_idConteoActual.HasValue || lueAlmacen.EditValue == null || lueAlmacen.EditValue == DBNull.Value)
                return;

            int handle = gridViewConteo.FocusedRowHandle;
            // Negative handles are not data rows, so they are skipped.
            if (handle < 0) return;
            var row = gridViewConteo.GetDataRow(handle);
            if (row == null) return;

            int idArticulo = Convert.ToInt32(row["IdArticulo"]);
            string clave = row["Clave"]?.ToString() ?? "";
            string nombre = row["Nombre"]?.ToString() ?? "";
            string almacen = AlmacenNombreActual();

            // Artículo por rollo/caja: abre la gestión de rollos con lo ya contado
            if (EsArticuloPorRollo(row))
            {
                // The roll screen gets the quantity already counted, or null when the row has not
                // been counted yet.
                decimal? contada = row["CantidadContada"] != DBNull.Value
                    ? Convert.ToDecimal(row["CantidadContada"]) : (decimal?)null;
                AbrirConteoRollos(row, contada);
                return;
            }

            // Artículo con lotes: captura por lote (solo editable con el conteo abierto)
            if (!ConteoLoteService.TieneLotes(idArticulo, almacen)) return;

            // The lot form opens read-only unless the count is "Abierto". Only an OK result
            // reloads the count detail, so the grid picks up quantities saved by the lot screen.
            bool editable = _estadoConteoActual == "Abierto";
            using var frm = new FrmConteoLote(_idConteoActual.Value, idArticulo, clave, nombre, almacen, editable);
            if (frm.ShowDialog(this) == DialogResult.OK)
                CargarDetalleConteo(_idConteoActual.Value);
        }

        // ═════════════════════════════════════════════════════════════════════════
        // FILTROS
        // ═════════════════════════════════════════════════════════════════════════

        private void txtBuscar_EditValueChanged(object sender, EventArgs e) => AplicarFiltro();
        /// <summary>
        /// Both the search box and the differences checkbox rebuild the whole filter from scratch.
        /// </summary>
        private void chkSoloDiferencias_CheckedChanged(object sender, EventArgs e) => AplicarFiltro();

        private void AplicarFiltro()
        {
            // With no rows there is nothing to filter, and the current RowFilter is left as it is.
            if (_dtConteo.Rows.Count == 0) return;

            string texto = txtBuscar.Text?.Trim() ?? "";
            bool soloDif = chkSoloDiferencias.Checked;

            var filtros = new List<string>();
            // The text clause is wrapped in parentheses so it keeps its grouping when joined by
            // AND with the differences clause, for example "(…Clave/Nombre match…) AND
            // CantidadContada IS NOT NULL AND Diferencia <> 0".
            if (!TextoBusqueda.EsVacia(texto))
                filtros.Add("(" + TextoBusqueda.FiltroRowFilterContiene(texto, new[] { "Clave", "Nombre" }) + ")");
            if (soloDif)
                filtros.Add("CantidadContada IS NOT NULL AND Diferencia <> 0");

            try
            {
                // An empty list gives an empty RowFilter, which shows every row.
                _dtConteo.DefaultView.RowFilter = filtros.Count > 0
                    ? string.Join(" AND ", filtros) : "";
            }
            catch (Exception rfEx)
            {
                // If the DataView rejects the expression, the error is logged at debug level and
                // the filter is reset, so all rows show instead of the previous filter staying in
                // place.
                AppLogger.Debug($"[FrmConteoFisico.AplicarFiltro] {rfEx.Message}");
                _dtConteo.DefaultView.RowFilter = "";
            }
        }

        // ═════════════════════════════════════════════════════════════════════════
        // ESTADÍSTICAS
        // ═════════════════════════════════════════════════════════════════════════

        private void ActualizarEstadisticas()
        {
            // A row counts as captured when CantidadContada is not null. Differences are counted
            // only among captured rows with a nonzero Diferencia, and the remaining rows are
            // pending.
            int total = _dtConteo.Rows.Count;
            int capturados = 0, diferencias = 0;
            foreach (DataRow row in _dtConteo.Rows)
            {
                if (row["CantidadContada"] != DBNull.Value)
                {
                    capturados++;
                    if (row["Diferencia"] != DBNull.Value &&
                        Convert.ToDecimal(row["Diferencia"]) != 0) diferencias++;
                }
            }
            // The invariant culture makes N0 group thousands with commas on any machine; for
            // example, 1234 is shown as 1,234.
            var cul = System.Globalization.CultureInfo.InvariantCulture;
            int pendientes = total - capturados;
            // Percentage rounded away from zero: 7 of 9 captured is 77.78, shown as 78 %; 1 of 200
            // is 0.5, shown as 1 %. An empty table shows 0 instead of dividing by zero.
            int avancePct = total > 0
                ? (int)Math.Round((decimal)capturados * 100m / total, MidpointRounding.AwayFromZero) : 0;
            // The save time appears only once _ultimoGuardado has been set, which happens after a
            // successful save in btnGuardar_Click.
            string stale = _ultimoGuardado.HasValue
                ? "   |   Guardado a las " + _ultimoGuardado.Value.ToString("HH:mm", cul) : "";

            // "Pendientes" en negritas: el número que el coordinador lee de un vistazo para saber
            // cuánto falta por contar.
            lblStats.Text =
                $"<b>Pendientes: {pendientes.ToString("N0", cul)}</b> de {total.ToString("N0", cul)}   |   " +
                $"Contados: {capturados.ToString("N0", cul)} ({avancePct} %)   |   " +
                $"Con diferencia: {diferencias.ToString("N0", cul)}" + stale;
        }

        // ═════════════════════════════════════════════════════════════════════════
        // ESTADO / ALMACÉN
        // ═════════════════════════════════════════════════════════════════════════

        private void ActualizarBotones(string estado)
        {
            // A null or empty estado means no count is loaded, so only creating a new count (and
            // importing, if a warehouse is chosen) stays available. Export needs any loaded count,
            // and saving, applying and closing need an open one.
            bool abierto = estado == "Abierto";
            bool hayConteo = !string.IsNullOrEmpty(estado);

            btnNuevoConteo.Enabled = !abierto;
            btnGuardar.Enabled = abierto;
            btnAplicarAjustes.Enabled = abierto;
            btnCerrarConteo.Enabled = abierto;
            // Import depends only on a warehouse with a positive integer id being selected, not on
            // the count state.
            btnImportar.Enabled = lueAlmacen.EditValue is int idAlm && idAlm > 0;
            btnExportarExcel.Enabled = hayConteo;

            // The filters for creating a new count are shown whenever no open count is loaded.
            MostrarFiltrosDeConteoNuevo(!abierto);
            ActualizarBarraEscaneo(estado);
            ActualizarTituloEncabezado();
        }

        private void lueAlmacen_EditValueChanged(object sender, EventArgs e)
        {
            // Each load is wrapped in its own try, so a failure in one still lets the later ones
            // run. Errors are discarded without a message, and the open count loads last, after
            // the location lists.
            try { CargarUbicacionesEscaneo(); } catch { }
            try { CargarFiltroUbicaciones(); } catch { }
            try { CargarConteoAbierto(); } catch (Exception) { }
        }

        private string AlmacenNombreActual()
        {
            // With no warehouse selected this returns an empty string. Otherwise the lookup's
            // displayed text is preferred, and the database is queried by id only when that text
            // is blank. The result is the warehouse key passed to ConteoLoteService and
            // FrmConteoLote.
            if (lueAlmacen.EditValue == null || lueAlmacen.EditValue == DBNull.Value) return "";

            string texto = lueAlmacen.Text?.Trim() ?? "";
            if (texto.Length > 0) return texto;

            try
            {
                using var cn = SqlConnectionFactory.OpenNew("AlmacenNombreActual");
                using var cmd = new SqlCommand("SELECT ISNULL(Nombre,'') FROM Almacenes WHERE IdAlmacen=@id", cn);
                cmd.Parameters.AddWithValue("@id", Convert.ToInt32(lueAlmacen.EditValue));
                return cmd.ExecuteScalar()?.ToString() ?? "";
            }
            catch
            {
                // Any query failure also yields an empty name.
                return "";
            }
        }

        // ═════════════════════════════════════════════════════════════════════════
        // NUEVO CONTEO / GUARDAR
        // ═════════════════════════════════════════════════════════════════════════

        private void btnNuevoConteo_Click(object sender, EventArgs e)
        {
            if (lueAlmacen.EditValue == null || lueAlmacen.EditValue == DBNull.Value)
            {
                XtraMessageBox.Show("Seleccione un almacén primero.", "Aviso",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            bool traerPorFiltros = _chkTraerPorFiltros.Checked;
            // Cycle mode needs both the checkbox and the service to be enabled; otherwise idsCiclo
            // stays null and the cycle clause is never added.
            bool porCiclo = _chkTraerPorCiclo.Checked && ConteoCiclicoService.Habilitado;
            List<int> idsCiclo = null;

            // Inventario cíclico: solo lo que toca contar hoy según la cadencia de su clase
            if (porCiclo)
            {
                IReadOnlyList<SugerenciaCiclo> sugerencias =
                    ConteoCiclicoService.Proponer(Convert.ToInt32(lueAlmacen.EditValue), out bool fallo);
                // A failed proposal or an empty list both stop here, before anything is written to
                // the database.
                if (fallo)
                {
                    XtraMessageBox.Show(
                        "No se pudo calcular qué artículos toca contar hoy.\n\n" +
                        "El conteo se puede crear igual con los filtros de siempre.",
                        "Inventario cíclico", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }
                if (sugerencias.Count == 0)
                {
                    XtraMessageBox.Show(
                        "Hoy no hay artículos que contar: todos están al corriente con la cadencia capturada.\n\n" +
                        "Si quiere contar de todas formas, desmarque «solo lo que toca contar hoy».",
                        "Inventario cíclico", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }
                idsCiclo = sugerencias.Select(s => s.IdArticulo).ToList();
            }

            // Only lookups whose EditValue is an int count as chosen; these texts are used only in
            // the confirmation message.
            var filtrosTexto = new List<string>();
            if (lueFamilia.EditValue is int) filtrosTexto.Add("Familia: " + lueFamilia.Text);
            if (lueSubfamilia.EditValue is int) filtrosTexto.Add("Subfamilia: " + lueSubfamilia.Text);
            if (lueCategoria.EditValue is int) filtrosTexto.Add("Categoría: " + lueCategoria.Text);
            if (lueProveedor.EditValue is int) filtrosTexto.Add("Proveedor: " + lueProveedor.Text);

            // The message is picked in priority order: cycle, then empty count, then the listed
            // filters, then all active articles. In cycle mode the catalog filters still apply in
            // the query below, so fewer rows than proposed ids may be inserted.
            string detalle;
            if (porCiclo)
                detalle = $"\n\nCICLO: se traerán los {idsCiclo.Count} artículo(s) que toca contar hoy — los más " +
                          "atrasados respecto de la cadencia de su clase.\nLo que no entre no se toca: conserva su existencia.";
            else if (!traerPorFiltros)
                detalle = "\n\nEl conteo nacerá VACÍO: solo entrará lo que escanee o busque.\n" +
                          "Lo que no se cuente no se toca — conserva su existencia.";
            else if (filtrosTexto.Count > 0)
                detalle = "\nFiltros aplicados:\n  • " + string.Join("\n  • ", filtrosTexto);
            else
                detalle = "\nSin filtros — se incluirán todos los artículos activos.";

            if (XtraMessageBox.Show("¿Crear un nuevo conteo de inventario físico?" + detalle, "Nuevo conteo",
                    MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
                return;

            // The count header and its lines are inserted in one transaction, so a failure while
            // adding lines leaves no count behind.
            int idAlmacen = Convert.ToInt32(lueAlmacen.EditValue);
            try
            {
                // The folio and the size-schema check run on the connection before the transaction
                // starts; only the inserts and the article query use tx.
                using var cn = SqlConnectionFactory.OpenNew("btnNuevoConteo_Click");
                string folio = GenerarFolioConteo(null, null);
                bool hayTallas = EsquemaTallasDisponible(cn);
                using var tx = cn.BeginTransaction();

                int idConteo;
                using (var cmdAlta = new SqlCommand(@"
                    INSERT INTO ConteosInventario (Folio, IdAlmacen, IdUsuario, Estado)
                    VALUES (@Folio, @IdAlmacen, @IdUsuario, 'Abierto');
                    SELECT SCOPE_IDENTITY();", cn, tx))
                {
                    cmdAlta.Parameters.AddWithValue("@Folio", folio);
                    cmdAlta.Parameters.AddWithValue("@IdAlmacen", idAlmacen);
                    cmdAlta.Parameters.AddWithValue("@IdUsuario", Program.UsuarioActual?.IdUsuario ?? 0);
                    // SCOPE_IDENTITY returns the new header id as a decimal, which is converted to
                    // int. When there is no current user, IdUsuario is stored as 0.
                    idConteo = Convert.ToInt32(cmdAlta.ExecuteScalar());
                }

                // Location support is checked once, because it decides both the extra SQL clause
                // and the extra parameter below.
                bool hayUbicaciones = UbicacionesService.Disponible();

                // Each filter parameter disables its clause when NULL. The provider test uses
                // EXISTS, so an article with several providers still yields one row per branch.
                string filtrosSql = @"
                      AND (@IdFamilia    IS NULL OR a.IdFamilia    = @IdFamilia)
                      AND (@IdSubfamilia IS NULL OR a.IdSubfamilia = @IdSubfamilia)
                      AND (@IdCategoria  IS NULL OR a.IdCategoria  = @IdCategoria)
                      AND (@IdProveedor  IS NULL OR EXISTS (
                              SELECT 1 FROM ArticulosProveedor ap
                              WHERE ap.IdArticulo = a.IdArticulo
                                AND ap.IdProveedor = @IdProveedor))";
                // Los Id del ciclo son enteros: se pueden listar en el IN sin riesgo
                if (idsCiclo != null && idsCiclo.Count > 0)
                    filtrosSql += " AND a.IdArticulo IN (" + string.Join(",", idsCiclo) + ")";
                // The location clause and the @IdUbicacion parameter are added under the same
                // hayUbicaciones flag; the query then declares every parameter it references.
                if (hayUbicaciones)
                    filtrosSql += @"
                      AND (@IdUbicacion IS NULL OR EXISTS (
                              SELECT 1 FROM dbo.ArticuloUbicacion au
                              WHERE au.IdArticulo = a.IdArticulo
                                AND au.IdAlmacen  = @IdAlmacen
                                AND au.IdUbicacion = @IdUbicacion))";

                // With the size schema, articles without sizes give one row with a null size and
                // the stock row whose IdArticuloTalla is null. Sized articles give one row per
                // active size with that size's stock. filtrosSql is appended to both branches, and
                // the sort uses the first branch's aliases, so a key's sizes follow their Orden. A
                // missing stock row becomes 0.
                string sqlArticulos = hayTallas
                    ? @"
                    SELECT a.IdArticulo, a.Clave, a.Nombre,
                           CAST(NULL AS INT)          AS IdArticuloTalla,
                           CAST(NULL AS NVARCHAR(30)) AS Talla,
                           ISNULL(e.Existencia, 0)    AS ExistenciaSistema,
                           0 AS OrdenTalla
                    FROM Articulos a
                    LEFT JOIN Existencias e
                           ON a.IdArticulo = e.IdArticulo AND e.IdAlmacen = @IdAlmacen
                          AND e.IdArticuloTalla IS NULL
                    WHERE a.Activo = 1 AND ISNULL(a.ManejaTallas, 0) = 0" + filtrosSql + @"

                    UNION ALL

                    SELECT a.IdArticulo, a.Clave, a.Nombre,
                           atx.IdArticuloTalla, t.Valor,
                           ISNULL(e.Existencia, 0),
                           t.Orden
                    FROM Articulos a
                    INNER JOIN ArticulosTalla atx ON atx.IdArticulo = a.IdArticulo AND atx.Activo = 1
                    INNER JOIN Tallas t           ON t.IdTalla      = atx.IdTalla
                    LEFT JOIN Existencias e
                           ON e.IdArticulo = a.IdArticulo AND e.IdAlmacen = @IdAlmacen
                          AND e.IdArticuloTalla = atx.IdArticuloTalla
                    WHERE a.Activo = 1 AND ISNULL(a.ManejaTallas, 0) = 1" + filtrosSql + @"
                    ORDER BY Clave, OrdenTalla, Talla"
                    : @"
                    SELECT a.IdArticulo, a.Clave, a.Nombre,
                           CAST(NULL AS INT)          AS IdArticuloTalla,
                           CAST(NULL AS NVARCHAR(30)) AS Talla,
                           ISNULL(e.Existencia, 0)    AS ExistenciaSistema
                    FROM Articulos a
                    LEFT JOIN Existencias e
                           ON a.IdArticulo = e.IdArticulo AND e.IdAlmacen = @IdAlmacen
                    WHERE a.Activo = 1" + filtrosSql + @"
                    ORDER BY a.Clave";

                object idFamilia = lueFamilia.EditValue is int fam ? (object)fam : DBNull.Value;
                object idSubfamilia = lueSubfamilia.EditValue is int sub ? (object)sub : DBNull.Value;
                object idCategoria = lueCategoria.EditValue is int cat ? (object)cat : DBNull.Value;
                object idProveedor = lueProveedor.EditValue is int prov ? (object)prov : DBNull.Value;

                // Sin «traer por filtros» ni ciclo, el conteo nace vacío
                var dtArticulos = new DataTable();
                // Without filters or cycle mode, dtArticulos stays empty, the insert loop runs
                // zero times and only the header is committed.
                bool traeArticulos = traerPorFiltros || porCiclo;
                if (traeArticulos)
                {
                    using var cmdArt = new SqlCommand(sqlArticulos, cn, tx);
                    cmdArt.Parameters.AddWithValue("@IdAlmacen", idAlmacen);
                    cmdArt.Parameters.AddWithValue("@IdFamilia", idFamilia);
                    cmdArt.Parameters.AddWithValue("@IdSubfamilia", idSubfamilia);
                    cmdArt.Parameters.AddWithValue("@IdCategoria", idCategoria);
                    cmdArt.Parameters.AddWithValue("@IdProveedor", idProveedor);
                    if (hayUbicaciones)
                        cmdArt.Parameters.AddWithValue("@IdUbicacion",
                            _lueUbicacionFiltro.EditValue is int idUbic && idUbic > 0 ? (object)idUbic : DBNull.Value);
                    using var da = new SqlDataAdapter(cmdArt);
                    da.Fill(dtArticulos);
                }

                using (var cmdDet = new SqlCommand(hayTallas
                    ? @"
                    INSERT INTO ConteoInventarioDetalle
                        (IdConteo, IdArticulo, Clave, Nombre, ExistenciaSistema, IdArticuloTalla, Talla)
                    VALUES
                        (@IdConteo, @IdArticulo, @Clave, @Nombre, @Existencia, @IdArticuloTalla, @Talla)"
                    : @"
                    INSERT INTO ConteoInventarioDetalle
                        (IdConteo, IdArticulo, Clave, Nombre, ExistenciaSistema)
                    VALUES
                        (@IdConteo, @IdArticulo, @Clave, @Nombre, @Existencia)", cn, tx))
                {
                    // The parameters are declared once with their types, and only their values
                    // change per row, so one command serves the whole loop.
                    cmdDet.Parameters.Add("@IdConteo", SqlDbType.Int).Value = idConteo;
                    cmdDet.Parameters.Add("@IdArticulo", SqlDbType.Int);
                    cmdDet.Parameters.Add("@Clave", SqlDbType.VarChar, 50);
                    cmdDet.Parameters.Add("@Nombre", SqlDbType.NVarChar, 200);
                    cmdDet.Parameters.Add("@Existencia", SqlDbType.Decimal);
                    if (hayTallas)
                    {
                        cmdDet.Parameters.Add("@IdArticuloTalla", SqlDbType.Int);
                        cmdDet.Parameters.Add("@Talla", SqlDbType.NVarChar, 30);
                    }

                    foreach (DataRow r in dtArticulos.Rows)
                    {
                        cmdDet.Parameters["@IdArticulo"].Value = r["IdArticulo"];
                        cmdDet.Parameters["@Clave"].Value = r["Clave"]?.ToString() ?? "";
                        cmdDet.Parameters["@Nombre"].Value = r["Nombre"]?.ToString() ?? "";
                        cmdDet.Parameters["@Existencia"].Value = r["ExistenciaSistema"];
                        if (hayTallas)
                        {
                            cmdDet.Parameters["@IdArticuloTalla"].Value = r["IdArticuloTalla"] ?? DBNull.Value;
                            cmdDet.Parameters["@Talla"].Value = r["Talla"] ?? DBNull.Value;
                        }
                        cmdDet.ExecuteNonQuery();
                    }
                }

                tx.Commit();

                // Form state is changed only after the commit succeeds, so a failure leaves the
                // previously shown count untouched.
                _idConteoActual = idConteo;
                _estadoConteoActual = "Abierto";
                lblFolio.Text = folio;
                lblEstado.Text = "Abierto";
                // The date label uses HorarioSistema.Ahora() when the header is created; it is not
                // read back from the database.
                lblFecha.Text = HorarioSistema.Ahora().ToString("dd/MM/yyyy HH:mm");

                // The detail is reloaded from the database before the buttons are switched to the
                // open state.
                CargarDetalleConteo(idConteo);
                ActualizarBotones("Abierto");

                XtraMessageBox.Show(traeArticulos
                        ? $"Conteo {folio} creado con {dtArticulos.Rows.Count} artículo(s).\n" +
                          "Capture las cantidades contadas en la columna 'Cantidad Contada'."
                        : "Conteo " + folio + " creado VACÍO.\nEscanee o busque (Ctrl+B) para ir agregando lo que cuente. " +
                          "Lo que no entre al conteo conserva su existencia.",
                    "Conteo creado", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception ex)
            {
                // Any exception in the block, including one raised by the commit, ends here; the
                // user sees the message and the form state is left as it was.
                XtraMessageBox.Show("Error al crear conteo: " + ex.Message, "Error",
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        private void btnGuardar_Click(object sender, EventArgs e)
        {
            // Saving needs a loaded count; without one the click does nothing.
            if (!_idConteoActual.HasValue) return;

            // Closing the editor and updating the current row pushes the value still being typed
            // into its DataRow, so GuardarCantidades reads it instead of the last committed value.
            gridViewConteo.CloseEditor();
            gridViewConteo.UpdateCurrentRow();
            try
            {
                GuardarCantidades();
                // The save time, and the refresh of statistics and title, happen only when
                // GuardarCantidades completes without an exception.
                _ultimoGuardado = HorarioSistema.Ahora();
                ActualizarEstadisticas();
                ActualizarTituloEncabezado();
            }
            catch (Exception ex)
            {
                XtraMessageBox.Show("Error al guardar: " + ex.Message, "Error",
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
    }
}
