/*
 * Shows sales totals per article for a date range, with optional store, category, family and
 * subfamily filters, in a read-only grid that can be previewed, exported or printed as a ticket.
 * On Load, CargarLookups builds the schema map that names the real tables and columns, then fills
 * the combos. Changing the family reloads the subfamilies. Consultar writes the SQL from that map
 * plus live column probes, so it fits databases whose article table lacks optional columns. The
 * export buttons work from the grid view, while the ticket reads the bound DataTable directly.
 */
using System;
using System.Data;
using System.Windows.Forms;
using DevExpress.Utils;
using DevExpress.XtraEditors;
using DevExpress.XtraEditors.Controls;
using Microsoft.Data.SqlClient;
using IxriZo.Configuracion;
using IxriZo.Consultas.Estadisticas;
using IxriZo.Core.Franquicias;
using IxriZo.Helpers;
using IxriZo.Reportes;
using static IxriZo.Consultas.Estadisticas.EstadisticasSchemaHelper;

namespace IxriZo.Consultas
{
    public partial class TopArticulosVendidosFrm : DevExpress.XtraEditors.XtraForm
    {
        /// <summary>
        /// Shared by every query. It stays null until CargarLookups succeeds, and EjecutarConsulta
        /// builds it itself if Load failed; FiltrarSubfamilias does nothing while it is null.
        /// </summary>
        private SchemaMap? _schema;

        public TopArticulosVendidosFrm()
        {
            InitializeComponent();
                 ConsultaVistasLayoutHelper.Attach(this);
            // The default range runs from the first day of the current month to today; for
            // example, if Ahora returns the 17th at 15:40, Desde is the 1st and Hasta is the 17th
            // at midnight.
            DateTime hoy = HorarioSistema.Ahora();
            dateDesde.DateTime = new DateTime(hoy.Year, hoy.Month, 1);
            dateHasta.DateTime = hoy.Date;

            // The lookups hit the database on Load, after the constructor has finished, rather
            // than inside it.
            Load += (_, __) => CargarLookups();
            // The null check keeps a family change from querying subfamilies before the schema map
            // exists.
            lkpFamilia.EditValueChanged += (_, __) => { if (_schema != null) FiltrarSubfamilias(); };
        }

        #region Carga de combos

        private void CargarLookups()
        {
            // Any failure here, whether in the connection, the schema or a lookup query, is only
            // logged at debug level; the combos stay empty and the user can still run the query.
            try
            {
                using var conn = SqlConnectionFactory.OpenNew(nameof(CargarLookups));
                _schema = EstadisticasSchemaHelper.Build(conn);

                // Table and column names come from the schema map and are inlined in brackets
                // because identifiers cannot be SQL parameters. WHERE 1=1 keeps the statement
                // valid whether or not the store-lock fragment is empty, and ORDER BY 2 sorts by
                // Nombre.
                CargarLookup(lkpTienda,
                    $"SELECT t.[{_schema.TiendasIdCol}] AS Id, t.[{_schema.TiendasNombreCol}] AS Nombre " +
                    $"FROM [{_schema.TiendasTable}] t WHERE 1=1" +
                    ReporteFiltros.FiltroTiendaCandado($"t.[{_schema.TiendasIdCol}]") +
                    " ORDER BY 2");

                CargarLookup(lkpCategoria,
                    $"SELECT c.[{_schema.CategoriasIdCol}] AS Id, c.[{_schema.CategoriasDescripcionCol}] AS Nombre " +
                    $"FROM [{_schema.CategoriasTable}] c ORDER BY 2");

                CargarLookup(lkpFamilia,
                    $"SELECT f.[{_schema.FamiliasIdCol}] AS Id, f.[{_schema.FamiliasDescripcionCol}] AS Nombre " +
                    $"FROM [{_schema.FamiliasTable}] f ORDER BY 2");

                FiltrarSubfamilias();
            }
            catch (Exception ex)
            {
                AppLogger.Debug($"[TopArticulosVendidosFrm] {ex.Message}");
            }
        }

        private static void CargarLookup(LookUpEdit lkp, string sql)
        {
            var dt = new DataTable();
            using var conn = SqlConnectionFactory.OpenNew(nameof(CargarLookup));
            new SqlDataAdapter(sql, conn).Fill(dt);
            lkp.Properties.DataSource  = dt;
            lkp.Properties.DisplayMember = "Nombre";
            lkp.Properties.ValueMember   = "Id";
            lkp.Properties.NullText      = "(Todos)";
            lkp.EditValue                = null;
        }

        private void FiltrarSubfamilias()
        {
            if (_schema == null) return;
            try
            {
                using var conn = SqlConnectionFactory.OpenNew(nameof(FiltrarSubfamilias));
                int? idFam = Val(lkpFamilia.EditValue);

                // Probes the subfamily table for a family key, first IdFamilia and then
                // familia_id; if neither exists, fkCol stays empty and the full subfamily list is
                // shown whatever family is picked.
                bool hasFamiliaFK = EstadisticasSchemaHelper.ColumnExists(conn, _schema.SubfamiliasTable, "IdFamilia");
                bool hasFamiliaFK2 = !hasFamiliaFK && EstadisticasSchemaHelper.ColumnExists(conn, _schema.SubfamiliasTable, "familia_id");
                string fkCol = hasFamiliaFK ? "IdFamilia" : hasFamiliaFK2 ? "familia_id" : "";

                // Example: with family 7 picked and only familia_id present, the query gains WHERE
                // sf.[familia_id] = @IdFamilia, and @IdFamilia is 7.
                bool filtrarFamilia = idFam.HasValue && !string.IsNullOrEmpty(fkCol);
                string sql = $"SELECT sf.[{_schema.SubfamiliasIdCol}] AS Id, sf.[{_schema.SubfamiliasDescripcionCol}] AS Nombre FROM [{_schema.SubfamiliasTable}] sf";
                if (filtrarFamilia)
                    sql += $" WHERE sf.[{fkCol}] = @IdFamilia";
                sql += " ORDER BY 2";

                var dt = new DataTable();
                var da = new SqlDataAdapter(sql, conn);
                if (filtrarFamilia)
                    da.SelectCommand.Parameters.AddWithValue("@IdFamilia", idFam!.Value);
                da.Fill(dt);

                lkpSubfamilia.Properties.DataSource  = dt;
                lkpSubfamilia.Properties.DisplayMember = "Nombre";
                lkpSubfamilia.Properties.ValueMember   = "Id";
                lkpSubfamilia.Properties.NullText      = "(Todas)";
                // Clears the subfamily choice so a subfamily of the previous family is not kept as
                // a filter.
                lkpSubfamilia.EditValue                = null;
            }
            catch (Exception ex) { AppLogger.Debug($"[TopArticulosVendidosFrm] {ex.Message}"); }
        }

        #endregion

        #region Consulta

        private void btnConsultar_Click(object sender, EventArgs e) => EjecutarConsulta();

        /// <summary>
        /// The connection is opened in its own try so that a connection error returns at once.
        /// Every later exit, including the validation and franchise early returns, passes through
        /// the finally that disposes it.
        /// </summary>
        private void EjecutarConsulta()
        {
            SqlConnection conn;
            try
            {
                conn = SqlConnectionFactory.OpenNew(nameof(EjecutarConsulta));
                // Builds the schema map only if Load failed to.
                _schema ??= EstadisticasSchemaHelper.Build(conn);
            }
            catch (Exception ex)
            {
                XtraMessageBox.Show("Error de conexión: " + ex.Message, "Error",
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }

            try
            {
                // Times are dropped, and the WHERE clause uses fecha >= Desde and fecha < Hasta +
                // 1 day, so the whole Hasta day is included; Desde 1st and Hasta 17th covers up
                // to, but not including, the 18th at 00:00.
                DateTime desde = dateDesde.DateTime.Date;
                DateTime hasta = dateHasta.DateTime.Date;

                if (desde > hasta)
                {
                    XtraMessageBox.Show("La fecha Desde no puede ser mayor que Hasta.", "Validación",
                        MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }

                int? idTienda      = Val(lkpTienda.EditValue);
                int? idCategoria   = Val(lkpCategoria.EditValue);
                int? idFamilia     = Val(lkpFamilia.EditValue);
                int? idSubfamilia  = Val(lkpSubfamilia.EditValue);

                var s = _schema;

                // The reason depends on whether sales carry a store column; any reason other than
                // Ninguno shows the notice and empties the grid without running the query.
                MotivoSinCifras motivo = ReporteFiltros.MotivoSinVentas(
                    !string.IsNullOrEmpty(s.VentasTiendaIdCol));

                AvisoFranquicia(motivo);
                if (motivo != MotivoSinCifras.Ninguno)
                {
                    gridControl1.DataSource = null;
                    return;
                }

                // With a store column, the sales are filtered by the chosen store, if any, and by
                // the franchise lock on that column; without one, only the column-less franchise
                // lock is appended.
                string ventaTiendaFilter = !string.IsNullOrEmpty(s.VentasTiendaIdCol)
                    ? (idTienda.HasValue ? $"\n  AND v.[{s.VentasTiendaIdCol}] = @IdTienda" : "") +
                      ReporteFiltros.CandadoFranquicia($"v.[{s.VentasTiendaIdCol}]")
                    : ReporteFiltros.CandadoFranquicia();

                // The store name is added to the SELECT, the JOIN and the GROUP BY together;
                // changing one without the others breaks the grouping.
                bool hasTienda = !string.IsNullOrEmpty(s.VentasTiendaIdCol);
                string tiendaCols = hasTienda ? "ISNULL(t.[" + s.TiendasNombreCol + "], 'Sin tienda') AS Tienda,\n       " : "";
                string tiendaJoin = hasTienda ? $"\nLEFT  JOIN [{s.TiendasTable}] t ON v.[{s.VentasTiendaIdCol}] = t.[{s.TiendasIdCol}]" : "";
                string groupTienda = hasTienda ? ", ISNULL(t.[" + s.TiendasNombreCol + "], 'Sin tienda')" : "";

                // Optional article columns are probed; each missing one is replaced by a constant
                // (0, 1 or '') so the same SQL text stays valid.
                bool hasFactor    = ColumnExists(conn, s.ArticulosTable, "FactorConversion");
                bool hasAuxUnidad = ColumnExists(conn, s.ArticulosTable, "UnidadAuxiliar");
                string manejaAux = ColumnExists(conn, s.ArticulosTable, "ManejaUnidadAuxiliar") ? "ISNULL(a.[ManejaUnidadAuxiliar],0)" : "0";
                string factorExpr = hasFactor    ? "ISNULL(a.[FactorConversion],1)" : "1";
                string auxExpr    = hasAuxUnidad ? "ISNULL(a.[UnidadAuxiliar],'')"  : "''";

                // Auxiliary quantity is the units sold divided by the conversion factor, and only
                // when the article uses an auxiliary unit; for example, 24 units with factor 12
                // gives 2. NULLIF turns a zero factor into NULL, and ISNULL then gives 0 instead
                // of a division error.
                string cantAuxExpr = $"CASE WHEN MAX(CAST({manejaAux} AS INT)) = 1 THEN ISNULL(SUM(dv.[{s.DetalleCantidadCol}]) / NULLIF(MAX({factorExpr}),0),0) ELSE 0 END";
                string unidadAuxVal = $"MAX(CASE WHEN {manejaAux} = 1 THEN {auxExpr} ELSE '' END)";

                // Unidad de medida: columna directa o FK a Unidades
                bool hasUnidadNombDirect = ColumnExists(conn, s.ArticulosTable, "UnidadNombre");
                // The unit name comes from UnidadNombre if present, otherwise from a join on
                // IdUnidad to Unidades.Nombre when both exist, otherwise it is an empty string.
                bool hasIdUnidad = !hasUnidadNombDirect && ColumnExists(conn, s.ArticulosTable, "IdUnidad") && ColumnExists(conn, "Unidades", "Nombre");
                string unidadSelect = hasUnidadNombDirect ? $"MAX(ISNULL(a.[UnidadNombre],''))" :
                                      hasIdUnidad ? "MAX(ISNULL(un.[Nombre],''))" : "''";
                string unidadJoin = hasIdUnidad ? $"\nLEFT  JOIN [dbo].[Unidades] un ON a.[IdUnidad] = un.[IdUnidad]" : "";

                // Filtros dinámicos
                var filtrosArt = new System.Collections.Generic.List<string>();
                // Each filter is added only when its combo has a value; the matching parameters
                // below are added under the same conditions, so every @name in the SQL has a
                // value.
                if (idCategoria.HasValue)  filtrosArt.Add($"a.[{s.ArticulosCategoriaIdCol}]  = @IdCategoria");
                if (idFamilia.HasValue)    filtrosArt.Add($"a.[{s.ArticulosFamiliaIdCol}]    = @IdFamilia");
                if (idSubfamilia.HasValue) filtrosArt.Add($"a.[{s.ArticulosSubfamiliaIdCol}] = @IdSubfamilia");
                string extraArtFilter = filtrosArt.Count > 0 ? "\n  AND " + string.Join("\n  AND ", filtrosArt) : "";

                // One row per article, and per store when sales carry one, sorted by amount with
                // the highest first. NumeroVentas counts distinct sale ids, so one sale with the
                // article on two lines counts once.
                string sql = $"""
                    SELECT {tiendaCols}{s.ArticulosClaveExpr}     AS Clave,
                           a.[{s.ArticulosNombreCol}]                         AS Articulo,
                           SUM(dv.[{s.DetalleCantidadCol}])                   AS Unidades,
                           {unidadSelect}                                        AS Unidad,
                           {cantAuxExpr}                                       AS CantidadAuxiliar,
                           {unidadAuxVal}                                        AS UnidadAuxiliar,
                           SUM(dv.[{s.DetalleTotalCol}])                      AS Importe,
                           COUNT(DISTINCT v.[{s.VentasIdCol}])                AS NumeroVentas,
                           ISNULL(cat.[{s.CategoriasDescripcionCol}], '')     AS Categoria,
                           ISNULL(f.[{s.FamiliasDescripcionCol}], '')         AS Familia,
                           ISNULL(sf.[{s.SubfamiliasDescripcionCol}], '')     AS SubFamilia
                    FROM [{s.DetalleTable}] dv
                    INNER JOIN [{s.VentasTable}]      v   ON dv.[{s.DetalleVentaIdCol}]        = v.[{s.VentasIdCol}]
                    INNER JOIN [{s.ArticulosTable}]   a   ON dv.[{s.DetalleArticuloIdCol}]     = a.[{s.ArticulosIdCol}]
                    LEFT  JOIN [{s.CategoriasTable}]  cat ON a.[{s.ArticulosCategoriaIdCol}]   = cat.[{s.CategoriasIdCol}]
                    LEFT  JOIN [{s.FamiliasTable}]    f   ON a.[{s.ArticulosFamiliaIdCol}]     = f.[{s.FamiliasIdCol}]
                    LEFT  JOIN [{s.SubfamiliasTable}] sf  ON a.[{s.ArticulosSubfamiliaIdCol}]  = sf.[{s.SubfamiliasIdCol}]{tiendaJoin}{unidadJoin}
                    WHERE v.[{s.VentasFechaCol}] >= @Desde
                      AND v.[{s.VentasFechaCol}] < DATEADD(day,1,@Hasta)
                      AND {s.VentasNoCancelCondition}{ventaTiendaFilter}{extraArtFilter}
                    GROUP BY {s.ArticulosClaveExpr}, a.[{s.ArticulosNombreCol}],
                             cat.[{s.CategoriasDescripcionCol}], f.[{s.FamiliasDescripcionCol}],
                             sf.[{s.SubfamiliasDescripcionCol}]{groupTienda}
                    ORDER BY SUM(dv.[{s.DetalleTotalCol}]) DESC
                    """;

                using var cmd = new SqlCommand(sql, conn);
                cmd.Parameters.AddWithValue("@Desde", desde);
                cmd.Parameters.AddWithValue("@Hasta", hasta);
                if (idTienda.HasValue)     cmd.Parameters.AddWithValue("@IdTienda",     idTienda.Value);
                if (idCategoria.HasValue)  cmd.Parameters.AddWithValue("@IdCategoria",  idCategoria.Value);
                if (idFamilia.HasValue)    cmd.Parameters.AddWithValue("@IdFamilia",    idFamilia.Value);
                if (idSubfamilia.HasValue) cmd.Parameters.AddWithValue("@IdSubfamilia", idSubfamilia.Value);

                var dt = new DataTable();
                // Llenar returns the filled table, which replaces the empty one just created.
                dt = ConsultaSqlDiag.Llenar(cmd, nameof(TopArticulosVendidosFrm));
                gridControl1.DataSource = dt;
                gridView1.BestFitColumns();
                GridViewHelper.AplicarTodasMejoras(gridView1);
            }
            catch (Exception ex2)
            {
                XtraMessageBox.Show("Error al ejecutar consulta:\n" + ex2.Message, "Error",
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally { conn.Dispose(); }
        }

        #endregion

        #region Franquicia

        /// <summary>
        /// Ninguno hides the notice. Any other reason shows the text from FranquiciaAlcance.Aviso
        /// on the neutral soft colours, and the Use flags must be set for those colours to apply.
        /// </summary>
        private void AvisoFranquicia(MotivoSinCifras motivo)
        {
            if (motivo == MotivoSinCifras.Ninguno) { lblAvisoFranquicia.Visible = false; return; }
            var (bg, fg) = ColorSemantico.Suave(ColorSemantico.Neutro);
            lblAvisoFranquicia.Appearance.BackColor = bg;
            lblAvisoFranquicia.Appearance.ForeColor = fg;
            lblAvisoFranquicia.Appearance.Options.UseBackColor = true;
            lblAvisoFranquicia.Appearance.Options.UseForeColor = true;
            lblAvisoFranquicia.Text = FranquiciaAlcance.Aviso(motivo);
            lblAvisoFranquicia.Visible = true;
        }

        #endregion

        #region Exportacion y utilidades

        private void btnVistaPrevia_Click(object sender, EventArgs e)
        {
            // RowCount is the view's visible row count, so an auto-filter that hides every row
            // also blocks the preview.
            if (gridView1.RowCount <= 0)
            {
                XtraMessageBox.Show("No hay datos para previsualizar.", "Información",
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            PdfExportHelper.MostrarVistaPrevia(gridControl1, "Top Artículos Vendidos");
        }

        private void btnExportarExcel_Click(object sender, EventArgs e)
            => Exportar("Excel (*.xlsx)|*.xlsx", ".xlsx", ruta => PdfExportHelper.ExportarXlsx(gridControl1, ruta, "Top Artículos Vendidos"));

        private void btnExportarCsv_Click(object sender, EventArgs e)
            => Exportar("CSV (*.csv)|*.csv", ".csv", ruta => PdfExportHelper.ExportarCsv(gridControl1, ruta));

        private void btnExportarPdf_Click(object sender, EventArgs e)
            => Exportar("PDF (*.pdf)|*.pdf", ".pdf", ruta => PdfExportHelper.ExportarPdf(gridControl1, ruta, "Top Artículos Vendidos"));

        /// <summary>
        /// Shared by the three export buttons. It checks for rows, proposes a file name of
        /// TopArticulosVendidos_ plus a yyyyMMdd_HHmmss timestamp and the extension, and returns
        /// quietly if ResolverRutaExport gives null. Errors thrown by the exporter are shown
        /// instead of propagating.
        /// </summary>
        private void Exportar(string filtro, string ext, Action<string> exportar)
        {
            if (gridView1.RowCount <= 0)
            {
                XtraMessageBox.Show("No hay datos para exportar.", "Información",
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            string nombreDefault = $"TopArticulosVendidos_{HorarioSistema.Ahora():yyyyMMdd_HHmmss}{ext}";
            string? ruta = PdfExportHelper.ResolverRutaExport(filtro, nombreDefault);
            if (ruta == null) return;
            try
            {
                exportar(ruta);
                XtraMessageBox.Show($"Exportado correctamente.\n{ruta}", "Exportación completada",
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception ex)
            {
                XtraMessageBox.Show("Error al exportar: " + ex.Message, "Error",
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        private void btnImprimirTicket_Click(object sender, EventArgs e)
        {
            // Reads the bound DataTable, not the view, so grid filters and grouping do not affect
            // the ticket.
            if (gridControl1.DataSource is not DataTable dt || dt.Rows.Count == 0)
            {
                XtraMessageBox.Show("No hay datos para imprimir. Ejecute la consulta primero.",
                    "Información", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            try
            {
                string rango     = $"Del {dateDesde.DateTime:dd/MM/yyyy} al {dateHasta.DateTime:dd/MM/yyyy}";
                // The store label is the combo's display text only when a store is chosen;
                // otherwise it stays empty.
                string tiendaLbl = lkpTienda.EditValue is not null && lkpTienda.EditValue != DBNull.Value
                                   ? lkpTienda.Text ?? "" : "";
                new DevExpress.XtraReports.UI.ReportPrintTool(
                    new TopArticulosTicketReport(dt, rango, tiendaLbl), false).ShowRibbonPreviewDialog();
            }
            catch (Exception ex)
            {
                XtraMessageBox.Show("No fue posible generar el ticket:\n" + ex.Message,
                    "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        private void btnCerrar_Click(object sender, EventArgs e) => Close();

        /// <summary>
        /// Turns a combo EditValue into an optional id: an int is returned as is, null and DBNull
        /// give null, and anything else is parsed from its text. For example, "15" gives 15 and
        /// "abc" gives null.
        /// </summary>
        private static int? Val(object? v)
            => v is int i ? i : (v is DBNull || v is null ? null : (int.TryParse(v.ToString(), out var n) ? n : null));

        #endregion
    }
}
