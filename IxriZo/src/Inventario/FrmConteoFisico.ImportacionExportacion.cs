/*
 * Manages a physical inventory count on the form. It reads per-lot detail lines from
 * ConteoInventarioDetalle, grouped by article. It closes the loaded count without applying
 * adjustments, exports the in-memory capture table to an .xlsx sheet, and generates count folios.
 * It also imports a collector file, either adding its quantities into the open count's DataTable
 * or creating a new count in the database inside one transaction. It opens an earlier count or the
 * history query. The handlers share form state: _idConteoActual, _estadoConteoActual, _dtConteo
 * and the folio, date and state labels. The import path reads the file, asks the user to confirm
 * each warning, and then chooses between summing into the loaded count and creating a new one,
 * depending on whether a count is loaded with state "Abierto".
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using DevExpress.XtraEditors;
using DevExpress.XtraEditors.Repository;
using DevExpress.XtraGrid.Columns;
using DevExpress.XtraGrid.Views.Base;
using DevExpress.XtraGrid.Views.Grid;
using Microsoft.Data.SqlClient;
using IxriZo.Configuracion;
using IxriZo.Helpers;
using IxriZo.Servicios;

namespace IxriZo.Inventario
{
    /// <summary>
    /// Conteo físico de inventario con manejo por Lote.
    /// La captura principal es por clave/nombre. Los artículos activos con lote
    /// generan líneas adicionales abajo de su fila para captura por lote.
    /// </summary>
    public partial class FrmConteoFisico : XtraForm
    {
        // ══ Carga del detalle por lote ═══════════════════════════════════════════

        /// <summary>
        /// Líneas por lote agrupadas por artículo, con clave y nombre para los
        /// mensajes. Tolerante a fallos: si falla solo se pierde el detalle.
        /// </summary>
        private Dictionary<int, List<LoteConteoLinea>> CargarLineasLotePorArticulo(
            int idConteo, out Dictionary<int, (string Clave, string Nombre)> claveNombre)
        {
            // Filled as rows are read and returned even after a failure, so the caller gets an
            // empty dictionary, or the lines read before the failure.
            var porArticulo = new Dictionary<int, List<LoteConteoLinea>>();
            // Assigned before the try so the out parameter is always set, even when the connection
            // or query throws.
            claveNombre = new Dictionary<int, (string, string)>();
            try
            {
                // Opens its own connection for this read, and both the connection and the command
                // are disposed by the using blocks.
                using (var cnn = SqlConnectionFactory.OpenNew("CargarLineasLotePorArticulo", "C:\\ixrizo-inst\\IxriZo\\Inventario\\FrmConteoFisico.cs"))
                using (var cmd = new SqlCommand(@"
                    SELECT IdArticulo, Clave, Nombre, ISNULL(IdLote,0) AS IdLote, NumeroLote,
                           Caducidad, ExistenciaSistema, CantidadContada
                    FROM   dbo.ConteoInventarioDetalle
                    WHERE  IdConteo = @c AND NumeroLote IS NOT NULL
                    ORDER  BY IdArticulo", cnn))
                {
                    // Only detail rows of this count that carry a lot number are selected; rows
                    // without NumeroLote are never grouped here.
                    cmd.Parameters.AddWithValue("@c", idConteo);
                    using (var rdr = cmd.ExecuteReader())
                    {
                        while (rdr.Read())
                        {
                            int idArt = Convert.ToInt32(rdr["IdArticulo"]);
                            // Rows are grouped by article id through the dictionary, so the
                            // grouping holds whatever order the rows arrive in.
                            if (!porArticulo.TryGetValue(idArt, out var lista))
                            {
                                lista = new List<LoteConteoLinea>();
                                porArticulo[idArt] = lista;
                            }
                            // The first row seen for an article supplies its key and name; later
                            // lot rows of the same article do not overwrite them.
                            if (!claveNombre.ContainsKey(idArt))
                                claveNombre[idArt] = (rdr["Clave"]?.ToString() ?? "", rdr["Nombre"]?.ToString() ?? "");
                            // NULL columns map to defaults: IdLote becomes 0 through ISNULL, a
                            // missing expiry stays null, a missing system stock becomes 0, and an
                            // uncounted lot keeps Contado null rather than 0, so "not captured"
                            // stays distinct from "counted zero".
                            lista.Add(new LoteConteoLinea
                            {
                                IdLote            = Convert.ToInt32(rdr["IdLote"]),
                                NumeroLote        = rdr["NumeroLote"]?.ToString() ?? "",
                                Caducidad         = rdr["Caducidad"] == DBNull.Value ? null : Convert.ToDateTime(rdr["Caducidad"]),
                                ExistenciaSistema = rdr["ExistenciaSistema"] == DBNull.Value ? 0m : Convert.ToDecimal(rdr["ExistenciaSistema"]),
                                Contado           = rdr["CantidadContada"] == DBNull.Value ? null : Convert.ToDecimal(rdr["CantidadContada"])
                            });
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // The error is only written to the debug log, so the lot detail silently comes
                // back incomplete.
                AppLogger.Debug($"[FrmConteoFisico] CargarLineasLotePorArticulo: {ex.Message}");
            }
            // Keys are article ids, each with its lot lines in read order.
            return porArticulo;
        }

        // ══ Cerrar sin aplicar ════════════════════════════════════════════════════

        private void btnCerrarConteo_Click(object sender, EventArgs e)
        {
            // Nothing to close when no count is loaded.
            if (_idConteoActual == null) return;

            // Si hay capturas sin guardar, avisar que se van a guardar
            // antes de cerrar (no perderlas silenciosamente).
            bool haySucios = HayCambiosSinGuardar(true);

            // The default button is the second one (No), so pressing Enter cancels; the extra
            // clause about unsaved typing appears only when HayCambiosSinGuardar reported pending
            // edits.
            if (XtraMessageBox.Show(
                    $"¿Cerrar el conteo {lblFolio.Text} SIN aplicar ajustes?\n\n" +
                    $"Las existencias no se mueven. Lo capturado queda en el historial" +
                    $"{(haySucios ? " (también lo tecleado que aún no se guardaba: se guarda antes de cerrar)" : "")}.\n" +
                    $"Un conteo cerrado ya no se puede aplicar.",
                    "Cerrar sin aplicar",
                    MessageBoxButtons.YesNo,
                    MessageBoxIcon.Warning,
                    MessageBoxDefaultButton.Button2) != DialogResult.Yes)
                return;

            // The save and the close share one try, so if GuardarCantidades throws, the UPDATE is
            // skipped and the count stays in its current state.
            try
            {
                // Pending grid edits are saved first so they are stored before the count becomes
                // "Cerrado".
                if (haySucios)
                    GuardarCantidades();

                // FechaCierre comes from the SQL expression that HorarioSistema.SqlAhora returns,
                // inserted into the statement text; only the id is a parameter.
                using (SqlConnection cnn = SqlConnectionFactory.OpenNew("btnCerrarConteo_Click", "C:\\ixrizo-inst\\IxriZo\\Inventario\\FrmConteoFisico.cs"))
                using (SqlCommand cmd = new SqlCommand(@"
                    UPDATE ConteosInventario
                    SET Estado = 'Cerrado', FechaCierre = " + HorarioSistema.SqlAhora() + @"
                    WHERE IdConteo = @Id", cnn))
                {
                    // _idConteoActual was checked non-null at the top, so .Value is available
                    // here.
                    cmd.Parameters.AddWithValue("@Id", _idConteoActual.Value);
                    cmd.ExecuteNonQuery();
                    // Reloads the form after the state change so the closed count no longer shows
                    // as the open one.
                    CargarConteoAbierto(); // recarga el grid
                }
            }
            catch (Exception ex)
            {
                // Any failure in the save, the UPDATE or the reload ends here, and the user sees
                // only the exception message.
                XtraMessageBox.Show($"Error: {ex.Message}", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        // ══ Exportar a Excel ══════════════════════════════════════════════════════

        private void btnExportarExcel_Click(object sender, EventArgs e)
        {
            // An empty capture table produces no file.
            if (_dtConteo == null || _dtConteo.Rows.Count == 0)
            {
                XtraMessageBox.Show("No hay datos en la captura para exportar.", "Sin datos", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            // Ruta de exportación.
            string ruta = IxriZo.Reportes.PdfExportHelper.ResolverRutaExport(
                "Excel 2007-365 (*.xlsx)|*.xlsx",
                $"Conteo_{lblFolio.Text}_{HorarioSistema.Ahora():yyyyMMdd_HHmm}.xlsx");
            // A null path is treated as a cancelled save dialog.
            if (ruta == null) return;

            try
            {
                OfficeOpenXml.ExcelPackage.LicenseContext = OfficeOpenXml.LicenseContext.Commercial;
                using (var excel = new OfficeOpenXml.ExcelPackage())
                {
                    // Sheet layout: rows 1–5 hold the header data, row 6 is blank, row 7 holds the
                    // column titles, and data starts at row 8.
                    var ws = excel.Workbook.Worksheets.Add("Conteo");

                    // ---- Encabezado (Folio / Almacén / Fecha / Estado) ----
                    ws.Cells[1, 1].Value = "Folio:";   ws.Cells[1, 2].Value = lblFolio.Text;
                    ws.Cells[2, 1].Value = "Almacén:"; ws.Cells[2, 2].Value = lueAlmacen.Text;
                    ws.Cells[3, 1].Value = "Fecha:";   ws.Cells[3, 2].Value = lblFecha.Text;
                    ws.Cells[4, 1].Value = "Estado:";  ws.Cells[4, 2].Value = lblEstado.Text;
                    ws.Cells[5, 1].Value = lblStats.Text;
                    // Merges A5:E5 so the statistics text spans the width of the five data
                    // columns.
                    ws.Cells[5, 1, 5, 5].Merge = true;

                    // The order of these titles must match the column numbers 1–5 used when the
                    // rows are written below.
                    string[] headers = { "Clave", "Nombre / Descripción", "Existencia Sistema",
                                         "Cantidad Contada", "Diferencia" };
                    // Each title cell gets a bold white font on a solid blue fill (RGB 0,112,192),
                    // centered.
                    for (int c = 0; c < headers.Length; c++)
                    {
                        var cell = ws.Cells[7, c + 1];
                        cell.Value = headers[c];
                        cell.Style.Font.Bold = true;
                        cell.Style.Fill.PatternType = OfficeOpenXml.Style.ExcelFillStyle.Solid;
                        cell.Style.Fill.BackgroundColor.SetColor(Color.FromArgb(0, 112, 192));
                        cell.Style.Font.Color.SetColor(Color.White);
                        cell.Style.HorizontalAlignment = OfficeOpenXml.Style.ExcelHorizontalAlignment.Center;
                    }

                    // First data row, directly below the title row.
                    int row = 8;
                    // Iterates the table's DefaultView, so any Sort or RowFilter set on that view
                    // decides which rows are exported and in what order.
                    foreach (DataRowView drv in _dtConteo.DefaultView)
                    {
                        DataRow dr = drv.Row;
                        ws.Cells[row, 1].Value = dr["Clave"]?.ToString();
                        ws.Cells[row, 2].Value = dr["Nombre"]?.ToString();
                        // Numbers are written as decimals so Excel keeps them numeric; DBNull
                        // becomes an empty cell instead of 0.
                        ws.Cells[row, 3].Value = dr["ExistenciaSistema"] == DBNull.Value ? null : (object)Convert.ToDecimal(dr["ExistenciaSistema"]);
                        ws.Cells[row, 4].Value = dr["CantidadContada"] == DBNull.Value ? null : (object)Convert.ToDecimal(dr["CantidadContada"]);
                        ws.Cells[row, 5].Value = dr["Diferencia"] == DBNull.Value ? null : (object)Convert.ToDecimal(dr["Diferencia"]);
                        // Positive differences (more counted than the system shows) are dark green
                        // and negative ones crimson; zero keeps the default color, e.g. system 10
                        // and counted 12 gives 2 in green.
                        if (dr["Diferencia"] != DBNull.Value)
                        {
                            decimal diff = Convert.ToDecimal(dr["Diferencia"]);
                            if (diff > 0) ws.Cells[row, 5].Style.Font.Color.SetColor(Color.DarkGreen);
                            else if (diff < 0) ws.Cells[row, 5].Style.Font.Color.SetColor(Color.Crimson);
                        }
                        // Shows thousands separators and up to four decimals, e.g. 1234.5 displays
                        // as 1,234.5.
                        ws.Cells[row, 3, row, 5].Style.Numberformat.Format = "#,##0.####";
                        row++;
                    }

                    // When the view yields no rows, row stays 8 and the border range is just the
                    // title row 7.
                    ws.Cells[7, 1, row - 1, 5].Style.Border.BorderAround(OfficeOpenXml.Style.ExcelBorderStyle.Thin);
                    // Adds a hair-thin bottom border inside the range, on top of the thin outline
                    // set just above.
                    ws.Cells[7, 1, row - 1, 5].Style.Border.Bottom.Style = OfficeOpenXml.Style.ExcelBorderStyle.Hair;
                    ws.Column(1).Width = 18;
                    ws.Column(2).Width = 45;
                    ws.Column(3).Width = 20;
                    ws.Column(4).Width = 20;
                    ws.Column(5).Width = 18;

                    // The workbook is written to disk only here, after all cells and styles are
                    // set.
                    excel.SaveAs(new System.IO.FileInfo(ruta));
                    // UseShellExecute lets the operating system open the .xlsx with its associated
                    // program instead of trying to run the file as an executable.
                    if (XtraMessageBox.Show($"Archivo guardado:\n{ruta}\n\n¿Desea abrirlo ahora?",
                        "Excel generado", MessageBoxButtons.YesNo, MessageBoxIcon.Information) == DialogResult.Yes)
                        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo { FileName = ruta, UseShellExecute = true });
                }
            }
            catch (Exception ex)
            {
                // Errors while building, saving or opening the file are all reported the same way.
                XtraMessageBox.Show($"Error al exportar: {ex.Message}", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        // ══ Helpers: folio ══════════════════════════════════════════════════════

        /// <summary>Genera el folio del próximo conteo vía FolioService (serie CF, por caja).</summary>
        private static string GenerarFolioConteo(SqlConnection cnn = null, SqlTransaction tx = null)
        {
            // Read outside the try, so an exception from IdCajaRequerida reaches the caller
            // instead of producing the fallback folio.
            int idCaja = ContextoCaja.IdCajaRequerida;
            try
            {
                var svc = new FolioService();
                // With both a connection and a transaction, the folio is generated inside the
                // caller's transaction; if either is missing, the service generates it standalone.
                return cnn != null && tx != null
                    ? svc.GenerarFolioEnTx(cnn, tx, SerieFolioConteo, idCaja)
                    : svc.GenerarFolio(SerieFolioConteo, idCaja, 0);
            }
            catch (Exception ex)
            {
                AppLogger.Debug($"[FrmConteoFisico] folio: {ex.Message}");
                // On failure the folio is "CF" plus a 14-digit yyyyMMddHHmmss timestamp, so two
                // fallbacks within the same second get the same folio.
                return $"CF{HorarioSistema.Ahora():yyyyMMddHHmmss}"; // fallback: evitar folio vacío
            }
        }

        // ══ Importar conteo desde archivo (colector PDA) ═════════════════════════

        /// <summary>
        /// Importa un archivo de conteo exportado por el colector PDA.
        ///   • Sin conteo abierto → crea uno NUEVO en el almacén seleccionado con las claves del archivo.
        ///   • Con conteo abierto → SUMA las cantidades a las ya capturadas.
        /// Las claves que no se encuentran se reportan y se ignoran.
        /// </summary>
        private void btnImportar_Click(object sender, EventArgs e)
        {
            // A warehouse must be chosen before a file is picked, even when the quantities will be
            // added to an already open count.
            if (lueAlmacen.EditValue == null || lueAlmacen.EditValue == DBNull.Value)
            {
                XtraMessageBox.Show("Seleccione un almacén primero.", "Aviso",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            using (var dlg = new OpenFileDialog())
            {
                dlg.Title  = "Importar conteo (columnas: Clave  Cantidad)";
                // The first, default filter also accepts .xlsm, which the "Excel" filter lists as
                // well.
                dlg.Filter = "Archivos de importación (*.txt;*.tsv;*.csv;*.xls;*.xlsx)|*.txt;*.tsv;*.csv;*.xls;*.xlsx;*.xlsm"
                           + "|Texto (*.txt;*.tsv;*.csv)|*.txt;*.tsv;*.csv"
                           + "|Excel (*.xls;*.xlsx)|*.xls;*.xlsx;*.xlsm"
                           + "|Todos (*.*)|*.*";
                dlg.CheckFileExists = true;
                // Cancelling the dialog ends the import without changes.
                if (dlg.ShowDialog(this) != DialogResult.OK) return;

                try
                {
                    // Lectura común de texto y Excel.
                    var lectura = ImportacionArchivo.Leer(dlg.FileName);
                    // Only key and quantity pairs go on; the reader's other details are used only
                    // for the warnings below.
                    var datos = lectura.Renglones.Select(x => (x.Clave, x.Cantidad)).ToList();

                    // La tercera columna es el costo, que aquí no se importa; con la coma
                    // como separador de columna, una coma decimal parte la cantidad.
                    if (lectura.TraeCosto &&
                        XtraMessageBox.Show(
                            "El archivo trae una tercera columna (costo) que este movimiento no usa. " +
                            "Si sus cantidades llevan coma decimal, sepárelas con tabulador o punto y " +
                            "coma: con la coma como separador de columna, «12,5» son DOS columnas (12 y 5).\n\n" +
                            "¿Continuar con las cantidades tal como se leyeron?",
                            "Importar conteo", MessageBoxButtons.YesNo, MessageBoxIcon.Warning,
                            MessageBoxDefaultButton.Button2) != DialogResult.Yes)
                        return;

                    // Líneas que no se pudieron leer: avisar antes de importar, porque
                    // lo que no entre se queda sin contar.
                    if (lectura.Descartadas > 0)
                    {
                        // At most 12 rejected lines are listed; e.g. with 15 discarded, 12 are
                        // shown followed by "… y 3 más".
                        var detalle = string.Join("\n", lectura.Rechazos.Take(12).Select(x => $"   línea {x.Linea}: {x.Motivo}"));
                        if (XtraMessageBox.Show(
                            $"{lectura.Descartadas} línea(s) del archivo NO se pudieron leer y NO se van a " +
                            $"importar (entran {datos.Count}):\n\n{detalle}" +
                            (lectura.Descartadas > 12 ? $"\n   … y {lectura.Descartadas - 12} más." : "") +
                            "\n\nSi alguna de esas líneas era mercancía, corrija el archivo y vuelva a " +
                            "importar: lo que no entre se queda SIN CONTAR.\n\n¿Continuar con las que sí?",
                            "Importar conteo", MessageBoxButtons.YesNo, MessageBoxIcon.Warning,
                            MessageBoxDefaultButton.Button2) != DialogResult.Yes)
                            return;
                    }

                    // Checked after the discard warning, so a file whose lines were all rejected
                    // first asks to continue and then stops here.
                    if (datos.Count == 0)
                    {
                        XtraMessageBox.Show("El archivo no contiene filas válidas (se esperan dos columnas: Clave y Cantidad).",
                            "Importar", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                        return;
                    }

                    // ── Sumar al conteo abierto si ya existe ──
                    if (_idConteoActual.HasValue && _estadoConteoActual == "Abierto")
                    {
                        // Reached only when a count is loaded and its state is exactly "Abierto";
                        // a loaded count in any other state falls to the else branch, which
                        // creates a new count.
                        if (XtraMessageBox.Show(
                                $"Se importarán {datos.Count} renglón(es). Las cantidades se SUMARÁN a las ya capturadas en el conteo abierto.\n\n¿Continuar?",
                                "Importar conteo", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
                            return;

                        // Changes only the in-memory table; nothing reaches the database until the
                        // user saves.
                        AplicarImportacion(datos);
                    }
                    else
                    {
                        // ── Sin conteo abierto: crear el conteo desde la importación ──
                        if (XtraMessageBox.Show(
                                $"No hay un conteo abierto. Se creará un conteo NUEVO en el almacén seleccionado con los {datos.Count} renglón(es) del archivo (solo esos artículos).\n\n¿Continuar?",
                                "Iniciar conteo desde importación",
                                MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
                            return;

                        // Unlike the summing branch, this writes the new count to the database
                        // immediately.
                        CrearConteoDesdeImportacion(datos);
                    }
                }
                catch (Exception ex)
                {
                    // Read errors from ImportacionArchivo.Leer and failures in either branch end
                    // here.
                    XtraMessageBox.Show($"Error al importar: {ex.Message}", "Error",
                        MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            }
        }

        /// <summary>
        /// Crea el conteo NUEVO en el almacén seleccionado con los artículos del archivo
        /// (solo las claves válidas) y lo deja abierto para revisar/aplicar.
        /// </summary>
        private void CrearConteoDesdeImportacion(List<(string Clave, decimal Cantidad)> datos)
        {
            // The handler already checked EditValue for null and DBNull before calling.
            int idAlmacen = Convert.ToInt32(lueAlmacen.EditValue);

            // Consolida claves repetidas sumando (igual que AplicarImportacion con el grid).
            var porClave = new Dictionary<string, decimal>(StringComparer.OrdinalIgnoreCase);
            // Keeps each key in the order it first appears, and that order drives the inserts and
            // the list of unknown keys.
            var ordenClaves = new List<string>();
            foreach (var (claveRaw, cantidad) in datos)
            {
                // Trimmed before use, so keys differing only in surrounding spaces merge.
                var clave = claveRaw.Trim();
                if (string.IsNullOrWhiteSpace(clave)) continue;
                if (!porClave.ContainsKey(clave)) ordenClaves.Add(clave);
                // TryGetValue leaves actual at 0 for a new key; e.g. "A" 5 then "a" 3 gives one
                // entry "A" = 8, because the comparer ignores case and the first spelling is kept.
                porClave.TryGetValue(clave, out var actual);
                porClave[clave] = actual + cantidad;
            }

            // Every key was blank, so nothing could be inserted.
            if (porClave.Count == 0)
            {
                XtraMessageBox.Show("El archivo no contiene claves válidas.", "Importar",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            try
            {
                // The header and all detail rows share one transaction, so they are committed
                // together.
                using (SqlConnection cnn = SqlConnectionFactory.OpenNew("CrearConteoDesdeImportacion", "C:\\ixrizo-inst\\IxriZo\\Inventario\\FrmConteoFisico.cs"))
                using (SqlTransaction tx = cnn.BeginTransaction())
                {
                    try
                    {
                        // 1) Crear el conteo
                        string folio = GenerarFolioConteo(cnn, tx);
                        int idConteo;
                        // SCOPE_IDENTITY returns the id just generated by this insert, converted
                        // to int for the detail rows.
                        using (var cmd = new SqlCommand(@"
                            INSERT INTO ConteosInventario (Folio, IdAlmacen, IdUsuario, Estado)
                            VALUES (@Folio, @IdAlmacen, @IdUsuario, 'Abierto');
                            SELECT SCOPE_IDENTITY();", cnn, tx))
                        {
                            cmd.Parameters.AddWithValue("@Folio", folio);
                            cmd.Parameters.AddWithValue("@IdAlmacen", idAlmacen);
                            // Stored as user 0 when no current user is set.
                            cmd.Parameters.AddWithValue("@IdUsuario", Program.UsuarioActual?.IdUsuario ?? 0);
                            idConteo = Convert.ToInt32(cmd.ExecuteScalar());
                        }

                        // 2) Insertar los detalles resolviendo cada clave a su artículo activo
                        int insertados = 0;
                        var desconocidas = new List<string>();
                        foreach (var clave in ordenClaves)
                        {
                            int idArt;
                            string nombre; decimal existencia;
                            // Matches against the trimmed database key of active articles only;
                            // stock comes from the selected warehouse and is 0 when the article
                            // has no Existencias row there.
                            using (var cmd = new SqlCommand(@"
                                SELECT TOP 1 a.IdArticulo, a.Nombre, ISNULL(e.Existencia, 0) AS Existencia
                                FROM Articulos a
                                LEFT JOIN Existencias e ON e.IdArticulo = a.IdArticulo AND e.IdAlmacen = @IdAlmacen
                                WHERE a.Activo = 1 AND LTRIM(RTRIM(a.Clave)) = @Clave", cnn, tx))
                            {
                                cmd.Parameters.AddWithValue("@IdAlmacen", idAlmacen);
                                cmd.Parameters.AddWithValue("@Clave", clave);
                                using (var rdr = cmd.ExecuteReader())
                                {
                                    // An unknown key is recorded and skipped; continue leaves the
                                    // using blocks, disposing the reader and the command.
                                    if (!rdr.Read()) { desconocidas.Add(clave); continue; }
                                    idArt     = Convert.ToInt32(rdr["IdArticulo"]);
                                    nombre    = rdr["Nombre"]?.ToString() ?? "";
                                    existencia = Convert.ToDecimal(rdr["Existencia"]);
                                }
                            }

                            // Each detail stores the file's trimmed key, the article name, a
                            // snapshot of system stock and the summed quantity from porClave.
                            using (var cmd = new SqlCommand(@"
                                INSERT INTO ConteoInventarioDetalle
                                    (IdConteo, IdArticulo, Clave, Nombre, ExistenciaSistema, CantidadContada)
                                VALUES (@IdConteo, @IdArticulo, @Clave, @Nombre, @Existencia, @Cantidad)", cnn, tx))
                            {
                                cmd.Parameters.AddWithValue("@IdConteo", idConteo);
                                cmd.Parameters.AddWithValue("@IdArticulo", idArt);
                                cmd.Parameters.AddWithValue("@Clave", clave);
                                cmd.Parameters.AddWithValue("@Nombre", nombre);
                                cmd.Parameters.AddWithValue("@Existencia", existencia);
                                cmd.Parameters.AddWithValue("@Cantidad", porClave[clave]);
                                cmd.ExecuteNonQuery();
                            }
                            // Counts inserted articles, which decides between commit and rollback
                            // below.
                            insertados++;
                        }

                        // When no key matched, the rollback also discards the header row, so no
                        // empty count is left behind.
                        if (insertados == 0)
                        {
                            tx.Rollback();
                            XtraMessageBox.Show("Ninguna clave del archivo coincide con artículos activos. No se creó el conteo.",
                                "Importar", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                            return;
                        }

                        // Form state is changed only after the commit succeeds.
                        tx.Commit();

                        // 3) Dejarlo cargado como conteo abierto
                        _idConteoActual      = idConteo;
                        // Points the form at the new count before CargarDetalleConteo fills the
                        // grid from the database.
                        _estadoConteoActual  = "Abierto";
                        lblFolio.Text        = folio;
                        lblEstado.Text       = "Abierto";
                        // The date label uses the current local time instead of a value read back
                        // from the new row.
                        lblFecha.Text        = HorarioSistema.Ahora().ToString("dd/MM/yyyy HH:mm");
                        CargarDetalleConteo(idConteo);
                        // Enables the buttons for an open count so the user can save or apply.
                        ActualizarBotones("Abierto");

                        string msg = $"Conteo {folio} creado desde importación con {insertados} artículo(s).";
                        // Unknown keys are listed by name only when there are 20 or fewer; above
                        // that only their number is given.
                        if (desconocidas.Count > 0)
                            msg += $"\n{desconocidas.Count} clave(s) NO coinciden con artículos activos" +
                                   (desconocidas.Count <= 20 ? ":\n   " + string.Join(", ", desconocidas) : ".");
                        msg += "\n\nRevise las cantidades y pulse «Aplicar ajustes…» o «Guardar».";
                        XtraMessageBox.Show(msg, "Importar conteo", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    }
                    catch
                    {
                        // A failure before the commit undoes the header and any detail rows
                        // inserted so far, and the exception goes to the outer catch for the
                        // message.
                        tx.Rollback();
                        throw;
                    }
                }
            }
            catch (Exception ex)
            {
                // Also catches a failure to open the connection or begin the transaction.
                XtraMessageBox.Show($"Error al crear el conteo desde importación: {ex.Message}", "Error",
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Delegates text-file reading to ImportacionArchivo.LeerTexto.
        /// </summary>
        private static IxriZo.Core.Inventario.LecturaColector LeerImportacionTexto(string archivo)
            => ImportacionArchivo.LeerTexto(archivo);

        /// <summary>
        /// Delegates Excel reading to ImportacionArchivo.LeerExcel.
        /// </summary>
        private static IxriZo.Core.Inventario.LecturaColector LeerImportacionExcel(string archivo)
            => ImportacionArchivo.LeerExcel(archivo);

        // El conteo SUMA las cantidades del archivo a las capturadas y recalcula la diferencia.
        private void AplicarImportacion(List<(string Clave, decimal Cantidad)> datos)
        {
            // Confirma cualquier celda en edición antes de leer las filas.
            gridViewConteo.CloseEditor();
            // Commits any cell still being edited into its DataRow, so the sums below start from
            // the latest typed value and cannot be overwritten by it afterwards.
            gridViewConteo.UpdateCurrentRow();

            // Índice clave → primera fila con esa clave.
            var porClave = new Dictionary<string, DataRow>(StringComparer.OrdinalIgnoreCase);
            // Builds a case-insensitive index from key to the first row with that key; later rows
            // with the same key never receive imported quantities.
            foreach (DataRow row in _dtConteo.Rows)
            {
                string clave = row["Clave"]?.ToString()?.Trim() ?? string.Empty;
                if (!string.IsNullOrWhiteSpace(clave) && !porClave.ContainsKey(clave))
                    porClave[clave] = row;
            }

            int aplicadas = 0;
            var noEncontradas = new List<string>();
            // A key repeated in the file adds each time, e.g. captured 2, then "A" 5 and "A" 3
            // gives 10.
            foreach (var (claveRaw, cantidad) in datos)
            {
                string clave = claveRaw.Trim();
                if (!porClave.TryGetValue(clave, out var row))
                {
                    // Unmatched keys are reported in their untrimmed form and de-duplicated by
                    // exact, case-sensitive comparison.
                    if (!noEncontradas.Contains(claveRaw)) noEncontradas.Add(claveRaw);
                    continue;
                }

                // Worked case: captured 4, file 6, system 12 gives CantidadContada 10 and
                // Diferencia −2; an empty capture counts as 0.
                decimal actual = row["CantidadContada"] == DBNull.Value ? 0m : Convert.ToDecimal(row["CantidadContada"]);
                decimal total  = actual + cantidad;
                decimal sistema = row["ExistenciaSistema"] == DBNull.Value ? 0m : Convert.ToDecimal(row["ExistenciaSistema"]);

                row["CantidadContada"] = total;
                row["Diferencia"]      = total - sistema;
                // Counts applied file lines, not distinct articles, so a key appearing twice adds
                // 2.
                aplicadas++;
            }

            // Refrescar el grid y las estadísticas.
            gridViewConteo.RefreshData();
            // Recomputes the statistics from the updated rows so the label matches the new
            // quantities.
            ActualizarEstadisticas();

            string msg = $"Importación aplicada:\n• {aplicadas} artículo(s) actualizados (cantidades sumadas).";
            if (noEncontradas.Count > 0)
                msg += $"\n• {noEncontradas.Count} clave(s) NO están en el conteo" +
                       (noEncontradas.Count <= 20 ? ":\n   " + string.Join(", ", noEncontradas) : ".");
            // Reminds the user that only a save stores these sums.
            msg += "\n\nRevise las cantidades y pulse «Guardar» para conservarlas.";

            XtraMessageBox.Show(msg, "Importar conteo", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        // ══ Consultar conteo histórico ══════════════════════════════════════════

        private void btnConsultar_Click(object sender, EventArgs e)
        {
            // Abrir otro conteo descarta el actual: si trae capturas editadas, no se pierden sin preguntar
            if (!ResolverCambiosPendientes("abrir otro conteo")) return;

            // Picker for earlier counts, shown modally and disposed when the block ends.
            using (var selector = new FrmSeleccionarConteo())
            {
                if (selector.ShowDialog(this) != DialogResult.OK) return;
                // An id of 0 or less is treated as no selection, even after OK.
                if (selector.IdConteoSeleccionado <= 0) return;

                try
                {
                    // The selected count's state is passed along with its id to the loader.
                    CargarConteoHistorico(selector.IdConteoSeleccionado, selector.EstadoSeleccionado);
                }
                catch (Exception ex)
                {
                    XtraMessageBox.Show($"Error al cargar conteo: {ex.Message}", "Error",
                        MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            }
        }

        private void btnHistorial_Click(object sender, EventArgs e)
        {
            // The history view is sorted by start, newest first.
            string sqlBase = @"SELECT * FROM dbo.vw_historial_conteos ORDER BY Inicio DESC";
            try
            {
                // Shown modally first.
                var frm = new IxriZo.Consultas.ConsultasGenericoFrm("Historial de Conteos", sqlBase);
                frm.ShowDialog(this);
            }
            catch
            {
                // Fallback: abrir como MDI hijo
                var frm = new IxriZo.Consultas.ConsultasGenericoFrm("Historial de Conteos", sqlBase)
                    { MdiParent = this.MdiParent };
                // If constructing or showing the modal form throws, a second instance opens
                // non-modally as a child of this form's MDI parent.
                frm.Show();
            }
        }

        /// <summary>
        /// Releases the designer components container along with the form.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            // Components are disposed only on an explicit dispose, not from the finalizer path.
            if (disposing && components != null) components.Dispose();
            base.Dispose(disposing);
        }
    }
}
