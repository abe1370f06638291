/*
 * Lists article–supplier links in a read-only grid and lets the operator add, edit, export or
 * remove them. On Load, CargarDatos probes which dbo tables and columns exist through Sondear, and
 * it builds and runs the query only when the contract reports the schema as available. Whatever
 * the outcome, Enlazar rebuilds the grid columns from the contract's column list and binds the
 * result. The _aviso field carries a failure or missing-schema message from CargarDatos to
 * GridVacio_Dibujar, which paints it over an empty grid. Removal flows from QuitarSeleccionados to
 * QuitarEnBase to QuitarEnTx inside one transaction and then reloads; add and edit reload only
 * when the dialog returns OK.
 */
using DevExpress.XtraBars;
using DevExpress.XtraEditors;
using DevExpress.XtraGrid.Columns;
using DevExpress.XtraGrid.Views.Base;
using IxriZo.Core.Articulos;
using IxriZo.Core.Compras;
using IxriZo.Core.Sincronizacion;
using IxriZo.Edicion;
using IxriZo.Edicion.Personalizadas;
using IxriZo.Helpers;
using IxriZo.Inventario;
using IxriZo.Reportes;
using IxriZo.Sincronizacion;
using Microsoft.Data.SqlClient;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace IxriZo.Consultas.Personalizadas
{
    /// <summary>
    /// Artículos por proveedor (consulta). La consulta y sus columnas las arma
    /// <c>IxriZo.Core.Compras.ArticulosPorProveedorConsulta</c>.
    /// </summary>
    public class FrmConsultaArticulosporproveedor : XtraForm
    {
        /// <summary>
        /// Null means an ordinary empty result. CargarDatos resets it at the start of every load,
        /// so a message from an earlier failed load does not linger after a reload that succeeds.
        /// </summary>
        private string? _aviso;
        private IContainer components;
        private BarManager barManager1;
        private Bar barTools;
        private BarButtonItem barBtnAgregar;
        private BarButtonItem barBtnEditar;
        private BarButtonItem barBtnEliminar;
        private BarButtonItem barBtnExportarPdf;
        private BarButtonItem barBtnExportarExcel;
        private BarButtonItem barBtnVistaPrevia;
        private BarButtonItem barBtnExportarCsv;
        private BarButtonItem barBtnCerrar;
        private BarDockControl barDockControlTop;
        private BarDockControl barDockControlBottom;
        private BarDockControl barDockControlLeft;
        private BarDockControl barDockControlRight;
        private DevExpress.XtraGrid.GridControl gridControl1;
        /// <summary>
        /// The only view of gridControl1. It uses row multi-select so QuitarSeleccionados can act
        /// on several rows at once.
        /// </summary>
        private DevExpress.XtraGrid.Views.Grid.GridView gridView1;

        public FrmConsultaArticulosporproveedor()
        {
            // This must run before ConfigurarUi, because the handlers there attach to controls
            // that InitializeComponent creates.
            InitializeComponent();
            ConfigurarUi();
        }

        private void ConfigurarUi()
        {
            ConsultaVistasLayoutHelper.Attach(this);
            // Passes null for both keys, unlike Editar, which passes the keys of the focused row.
            barBtnAgregar.ItemClick += (_, __) => AbrirEdicion(null, null);
            barBtnEditar.ItemClick += (_, __) => EditarSeleccionado();
            barBtnEliminar.ItemClick += (_, __) => QuitarSeleccionados();
            barBtnExportarPdf.ItemClick += (_, __) => ExportarPdf();
            barBtnVistaPrevia.ItemClick += (_, __) => VistaPrevia();
            barBtnExportarCsv.ItemClick += (_, __) => ExportarCsv();
            barBtnExportarExcel.ItemClick += (_, __) => ExportarExcel();
            barBtnCerrar.ItemClick += (_, __) => Close();
            // Lets the form draw its own explanation whenever the view has no data rows.
            gridView1.CustomDrawEmptyForeground += GridVacio_Dibujar;
            // Data is read on Load, so constructing the form does no database work.
            Load += (_, __) => CargarDatos();
        }

        /// <summary>
        /// Sondea el esquema y pinta. Si falta la tabla de proveedores no hay nada que
        /// consultar: se deja un letrero en el vacío mediante
        /// <see cref="GridVacio_Dibujar"/> en vez de mostrar un grid en blanco sin decir por
        /// qué.
        /// </summary>
        private void CargarDatos()
        {
            // The defaults are an empty table and an empty column list. If the probe or query
            // throws, Enlazar still runs with these, clears the grid, and leaves GridVacio_Dibujar
            // to show _aviso.
            DataTable dt = new();
            IReadOnlyList<ArticulosPorProveedorConsulta.Columna> columnas = Array.Empty<ArticulosPorProveedorConsulta.Columna>();
            _aviso = null;
            try
            {
                using var cnn = SqlConnectionFactory.OpenNew();
                var esquema = Sondear(cnn);
                if (!esquema.Disponible)
                {
                    _aviso = "Esta base no tiene "
                           + esquema.Faltante
                           + " y sin eso no se puede armar la consulta. «Verificar/Reparar tablas» completa el esquema; si el aviso sigue, repórtelo a soporte con este texto.";
                }
                else
                {
                    // The cost permission is read once and passed to both Consulta and Columnas.
                    // This keeps the SQL and the declared column list in agreement about whether
                    // cost fields are included.
                    bool mostrarCostos = CostosVisibles.Permitido();
                    using var cmd = new SqlCommand(ArticulosPorProveedorConsulta.Consulta(esquema, mostrarCostos), cnn);
                    dt = ConsultaSqlDiag.Llenar(cmd, nameof(FrmConsultaArticulosporproveedor));
                    columnas = ArticulosPorProveedorConsulta.Columnas(esquema, mostrarCostos);
                }
            }
            catch (Exception ex)
            {
                // Only the exception message is logged. The exception is not rethrown; the
                // operator sees the generic notice set just below.
                AppLogger.Warn($"[{nameof(FrmConsultaArticulosporproveedor)}] {ex.Message}");
                _aviso = "No se pudieron leer los artículos por proveedor (conexión o tablas). No "
                       + "quiere decir que no haya ligas: vuelva a abrir la consulta y, si sigue, "
                       + "revise la bitácora.";
            }

            // This call sits outside the try, so the grid is rebuilt even after a failure, and
            // stale rows from a previous load are replaced.
            Enlazar(dt, columnas);
        }

        private void Enlazar(DataTable dt, IReadOnlyList<ArticulosPorProveedorConsulta.Columna> columnas)
        {
            // Synchronous, non-reentrant rebuild: ONE deferred refresh at EndUpdate.
            gridView1.BeginUpdate();
            // The finally block guarantees EndUpdate even if binding throws; otherwise the view
            // would stay locked in update mode.
            try
            {
                // Rebuild the columns from scratch so they appear in the contract's declared
                // order rather than whatever order the query happened to return.
                gridView1.Columns.Clear();
                // Only columns actually added advance orden, so VisibleIndex stays contiguous. For
                // example, with a contract listing A, B, C and a table lacking B, A gets 0 and C
                // gets 1.
                int orden = 0;
                foreach (var col in columnas)
                {
                    // Si la consulta no produjo la columna, no se inventa.
                    if (!dt.Columns.Contains(col.Campo))
                    {
                        continue;
                    }

                    // Campo is the bound field name and Titulo the caption.
                    var g = gridView1.Columns.AddVisible(col.Campo, col.Titulo);
                    g.VisibleIndex = orden++;
                    if (!string.IsNullOrWhiteSpace(col.Ayuda)) g.ToolTip = col.Ayuda;
                }

                gridControl1.DataSource = dt;
            }
            finally
            {
                gridView1.EndUpdate();
            }

            // Widths are fitted after EndUpdate, so they are measured against the bound rows.
            gridView1.BestFitColumns();
            GridViewHelper.AplicarTodasMejoras(gridView1);

            // Se quitan los resúmenes de "Días entrega" que AplicarTodasMejoras haya puesto
            // o que el grid haya restaurado de una configuración guardada.
            var diasGrupo = gridView1.Columns.ColumnByFieldName("DiasEntrega");
            // When the query has no DiasEntrega column, there is no summary to remove.
            if (diasGrupo != null)
            {
                diasGrupo.Summary.Clear();
                // The list is materialized with ToList before Remove is called, so GroupSummary is
                // not modified while it is being enumerated. The field match ignores case.
                foreach (DevExpress.XtraGrid.GridGroupSummaryItem item in gridView1.GroupSummary
                             .Cast<DevExpress.XtraGrid.GridGroupSummaryItem>()
                             .Where(g => string.Equals(g.FieldName, "DiasEntrega", StringComparison.OrdinalIgnoreCase))
                             .ToList())
                {
                    gridView1.GroupSummary.Remove(item);
                }
            }
        }

        /// <summary>
        /// Lee de <c>sys.tables</c>/<c>sys.columns</c> qué tablas y columnas hay de verdad, y se
        /// lo entrega al contrato para que decida si la consulta se arma o no.
        /// </summary>
        private static ArticulosPorProveedorConsulta.Esquema Sondear(SqlConnection cnn)
        {
            // Both sets ignore case, so later lookups do not depend on how sys.tables spells a
            // name compared with the contract.
            var tablas = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var columnas = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var lista = ArticulosPorProveedorConsulta.Tablas;
            // Builds one placeholder per contract table; three tables give "@t0, @t1, @t2". Only
            // these placeholder names are concatenated into the SQL, while the table names travel
            // as parameters.
            string marcas = string.Join(", ", lista.Select((_, i) => "@t" + i));
            using var cmd = new SqlCommand(
                "\r\nSELECT t.name, c.name\r\n" +
                "FROM   sys.tables t\r\nJOIN   sys.columns c ON c.object_id = t.object_id\r\n" +
                "WHERE  t.schema_id = SCHEMA_ID(N'dbo')\r\n  AND  t.name IN (" + marcas + ");", cnn);
            for (int i = 0; i < lista.Length; i++)
                cmd.Parameters.Add(new SqlParameter("@t" + i, System.Data.SqlDbType.NVarChar, 128) { Value = lista[i] });
            using (var rd = cmd.ExecuteReader())
            {
                while (rd.Read())
                {
                    // Each row is one column, so the same table name arrives many times and the
                    // set keeps one copy. Column keys take the form "Table.Column", for example
                    // "ArticulosProveedor.CodigoProveedor".
                    tablas.Add(rd.GetString(0));
                    columnas.Add(rd.GetString(0) + "." + rd.GetString(1));
                }
            }
            // The returned Esquema supplies Disponible and Faltante, which CargarDatos uses to
            // choose between running the query and setting _aviso.
            return ArticulosPorProveedorConsulta.Evaluar(tablas, columnas);
        }

        /// <summary>
        /// Letrero del grid vacío: cuando no hay datos o no se pudo armar la consulta, no debe
        /// quedar la cuadrícula en blanco sin decir por qué. Se dibuja en lugar del mensaje
        /// propio del grid.
        /// </summary>
        private void GridVacio_Dibujar(object? sender, CustomDrawEventArgs e)
        {
            // When data rows exist, the handler returns without setting Handled, so the grid draws
            // normally.
            if (gridView1.DataRowCount > 0) return;
            // A load or schema message takes priority over the plain "no links yet" text.
            string texto = _aviso
                           ?? "No hay artículos ligados a un proveedor. La liga nace sola al "
                           +  "registrar una compra con su proveedor, y también se captura con "
                           +  "Agregar.";
            using var centrado = new StringFormat
            {
                Alignment = StringAlignment.Center,
                LineAlignment = StringAlignment.Center,
            };
            // The text box is inset 16 px on each side, starts 24 px from the top and is 64 px
            // tall. Width is clamped at zero: bounds 20 px wide give 20 − 32 = −12, which becomes
            // 0.
            var area = new Rectangle(e.Bounds.X + 16, e.Bounds.Y + 24,
                                     Math.Max(0, e.Bounds.Width - 32), 64);
            e.Graphics.DrawString(texto, gridControl1.Font, SystemBrushes.GrayText, area, centrado);
            // Setting Handled stops the grid from also painting its own empty-view content.
            e.Handled = true;
        }

        private void ExportarPdf()
        {
            // A null path means no path was chosen, and nothing is exported. PDF and Excel name
            // their default file after the class, while CSV uses the form caption.
            var ruta = PdfExportHelper.ResolverRutaExport("PDF|*.pdf", $"{nameof(FrmConsultaArticulosporproveedor)}.pdf");
            if (ruta is null) return;
            PdfExportHelper.ExportarPdf(gridControl1, ruta, Text);
        }

        private void ExportarExcel()
        {
            var ruta = PdfExportHelper.ResolverRutaExport("Excel|*.xlsx", $"{nameof(FrmConsultaArticulosporproveedor)}.xlsx");
            if (ruta is null) return;
            PdfExportHelper.ExportarXlsx(gridControl1, ruta, Text);
        }

        private void ExportarCsv()
        {
            var ruta = PdfExportHelper.ResolverRutaExport("CSV|*.csv", $"{Text}.csv");
            if (ruta is null) return;
            PdfExportHelper.ExportarCsv(gridControl1, ruta);
        }

        /// <summary>
        /// Preview needs no file path; it works directly on the grid with the form caption as
        /// title.
        /// </summary>
        private void VistaPrevia() => PdfExportHelper.MostrarVistaPrevia(gridControl1, Text);

        /// <summary>
        /// Edita la liga del renglón enfocado y, si se guarda con OK, vuelve a cargar la consulta.
        /// </summary>
        private void EditarSeleccionado()
        {
            // A negative handle means a group row or no focus. The row is then null, Llave returns
            // null, and the operator is asked to pick a row.
            var row = gridView1.FocusedRowHandle >= 0
                ? gridView1.GetDataRow(gridView1.FocusedRowHandle) : null;
            int? idArticulo = Llave(row, "IdArticulo");
            int? idProveedor = Llave(row, "IdProveedor");
            // Both keys must be positive integers; Llave turns zero, negative, empty or missing
            // values into null.
            if (idArticulo is null || idProveedor is null)
            {
                XtraMessageBox.Show(
                    this,
                    "Seleccione el renglón que quiere editar.",
                    Text,
                    System.Windows.Forms.MessageBoxButtons.OK,
                    MessageBoxIcon.Information);
                return;
            }

            AbrirEdicion(idArticulo, idProveedor);
        }

        private void AbrirEdicion(int? idArticulo, int? idProveedor)
        {
            // The dialog is disposed when the method ends. Reloading only on OK leaves the grid
            // and its selection untouched after Cancel.
            using var frm = new FrmArticulosporproveedor(idArticulo, idProveedor);
            if (frm.ShowDialog(this) == System.Windows.Forms.DialogResult.OK)
                CargarDatos();
        }

        // El Supr es el atajo estándar de un grid de "borrar renglón". Sin Control, Alt ni
        // Mayús, y se devuelve Handled para que DevExpress no lo use además.
        private void GridView1_KeyDown(object? sender, KeyEventArgs e)
        {
            // Wired to the view in InitializeComponent, not in ConfigurarUi.
            if (e.KeyCode != Keys.Delete || e.Control || e.Alt || e.Shift) return;
            e.Handled = true;
            QuitarSeleccionados();
        }

        /// <summary>
        /// Quita las ligas de los renglones seleccionados, sin borrar el artículo ni el
        /// proveedor.
        /// </summary>
        internal void QuitarSeleccionados()
        {
            // GetSelectedRows devuelve handles del grid; si el grid está agrupado, los de grupo
            // son negativos y se filtran.
            var ligas = ArticulosPorProveedorConsulta.Distintas(gridView1.GetSelectedRows()
                    .Where(h => h >= 0)
                    .Select(h => gridView1.GetDataRow(h))
                    .Where(r => r != null)
                    .Select(r => LigaDe(r!)));
            // Count is zero when nothing is selected or only group rows are. Rows whose IDs are
            // missing still yield a link with key 0 through LigaDe, so they are not dropped here.
            if (ligas.Count == 0)
            {
                CatalogoCrudBar.Preguntar(this, "Seleccione el renglón de la liga que quiere quitar "
                             + "(con Ctrl o Mayús se eligen varios).", Text,
                             MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            // Donde el catálogo lo administra la central, la liga no se quita en la tienda.
            EdicionEnTienda edicion = SiempreLocalTienda.EdicionDe("ArticulosProveedor");
            if (!CatalogoDeLaCentral.PuedeEliminar(edicion))
            {
                // AvisoDe may return null; the generic central-office sentence is used in that
                // case.
                CatalogoCrudBar.Preguntar(this, (CatalogoDeLaCentral.AvisoDe(edicion)
                             ?? "Los precios y el catálogo de esta tienda los administra la "
                             + "oficina central.")
                             + " La liga de un artículo con su proveedor se quita en la oficina "
                             + "y llega a esta caja con la siguiente sincronización.", Text,
                             MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            // A warning icon appears when any selected link carries a supplier code, and a
            // question icon otherwise, so losing a code is flagged before confirming.
            bool hayCodigos = ligas.Any(l => !string.IsNullOrWhiteSpace(l.CodigoProveedor));
            // Any answer other than Yes returns before the database is touched.
            if (CatalogoCrudBar.Preguntar(this,
                    ArticulosPorProveedorConsulta.TextoQuitar(ligas), "Quitar liga",
                    MessageBoxButtons.YesNo,
                    hayCodigos ? MessageBoxIcon.Warning : MessageBoxIcon.Question)
                != System.Windows.Forms.DialogResult.Yes)
                return;

            int quitadas;
            int ausentes;
            try { (quitadas, ausentes) = QuitarEnBase(ligas); }
            catch (Exception ex)
            {
                // La transacción de QuitarEnBase ya hizo Rollback: si esto salió es porque el
                // motor rechazó el cambio o no contestó, y no quedó nada medio quitado.
                AppLogger.Warn($"[FrmConsultaArticulosporproveedor.Quitar] {ex.Message}");
                CatalogoCrudBar.Preguntar(this, "No se pudo quitar la liga y no se cambió nada: la base no "
                             + "respondió o rechazó el cambio. Intente de nuevo; si sigue, "
                             + "revise la bitácora.", Text,
                             MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            // The reload happens before the summary, so the grid already reflects the removal when
            // the counts are shown. It also reloads when some links were already absent.
            CargarDatos();
            CatalogoCrudBar.Preguntar(this, ArticulosPorProveedorConsulta.TextoQuitadas(quitadas, ausentes), Text,
                MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        private static ArticulosPorProveedorConsulta.LigaElegida LigaDe(DataRow r)
        {
            // Missing or invalid IDs become 0 instead of throwing. The supplier code is trimmed by
            // Txt and then passed through NormalizarCodigo.
            return new(Llave(r, "IdArticulo") ?? 0,
                Llave(r, "IdProveedor") ?? 0,
                Describir(Txt("ArticuloClave"), Txt("ArticuloNombre")),
                Txt("ProveedorNombre"),
                ArticulosPorProveedorConsulta.NormalizarCodigo(Txt("CodigoProveedor")));

            string Txt(string nombre)
            {
                // A column absent from the query gives "". A DBNull value also gives "", because
                // Convert.ToString returns an empty string for DBNull.
                if (!r.Table.Columns.Contains(nombre)) return "";
                return Convert.ToString(r[nombre])?.Trim() ?? "";
            }
        }

        /// <summary>
        /// Texto de un artículo a partir de su clave y su nombre.
        /// </summary>
        internal static string Describir(string clave, string nombre)
            => CodigoEquivalente.Describir(clave, nombre);

        /// <summary>
        /// Borra varias ligas en UNA sola transacción. Todo o nada: o se quitan las que el operador
        /// eligió o no se cambia ninguna. Devuelve cuántas se quitaron y cuántas ya no
        /// estaban —otro usuario, otra terminal, o la central que se adelantó.
        /// </summary>
        internal static (int Quitadas, int Ausentes) QuitarEnBase(IReadOnlyList<ArticulosPorProveedorConsulta.LigaElegida> ligas)
        {
            // Opens its own connection per call, separate from the one CargarDatos used.
            using var cnn = SqlConnectionFactory.OpenNew();
            using var trx = cnn.BeginTransaction();
            try
            {
                // Commit runs only after every link has been processed, so the counts are returned
                // only for a committed change.
                var r = QuitarEnTx(cnn, trx, ligas);
                trx.Commit();
                return r;
            }
            catch
            {
                // A failed Rollback is logged at debug level only. The bare throw then rethrows
                // the original exception with its stack trace intact.
                try { trx.Rollback(); }
                catch (Exception ex) { AppLogger.Debug($"[{nameof(FrmConsultaArticulosporproveedor)}] {ex.Message}"); }
                throw;
            }
        }

        /// <summary>
        /// La lectura de <c>CodigoProveedor</c> y el borrado comparten transacción con su
        /// <c>UPDLOCK,HOLDLOCK</c>; la bitácora de cada liga quitada se escribe en la MISMA
        /// transacción que el borrado, con la llave de la liga en su texto.
        /// </summary>
        internal static (int Quitadas, int Ausentes) QuitarEnTx(SqlConnection cnn, SqlTransaction trx,
            IReadOnlyList<ArticulosPorProveedorConsulta.LigaElegida> ligas)
        {
            // The column check runs once per call, inside the transaction, not once per link.
            bool hayCodigo;
            using (var chk = new SqlCommand(
                "SELECT CASE WHEN COL_LENGTH('dbo.ArticulosProveedor','CodigoProveedor') IS NULL THEN 0 ELSE 1 END", cnn, trx))
                hayCodigo = Convert.ToInt32(chk.ExecuteScalar()) == 1;

            int quitadas = 0;
            int ausentes = 0;
            foreach (var liga in ligas)
            {
                // El código que se quitó va al texto de la bitácora; la columna puede faltar
                // (base de otra versión) y entonces se arma con la sola pareja.
                string? codigo = null;
                if (hayCodigo)
                {
                    // Because of TOP 1 and the filter on non-blank codes, a link with a null or
                    // blank code returns no row. ExecuteScalar then yields null, which
                    // Convert.ToString turns into "" before NormalizarCodigo runs.
                    using var leer = new SqlCommand(
                        "\r\nSELECT TOP 1 LTRIM(RTRIM(CONVERT(NVARCHAR(100), CodigoProveedor)))\r\n" +
                        "FROM   dbo.ArticulosProveedor WITH (UPDLOCK, HOLDLOCK)\r\n" +
                        "WHERE  IdArticulo = @a AND IdProveedor = @p\r\n" +
                        "  AND  LTRIM(RTRIM(ISNULL(CONVERT(NVARCHAR(100), CodigoProveedor), N''))) <> N'';", cnn, trx);
                    leer.Parameters.Add("@a", System.Data.SqlDbType.Int).Value = liga.IdArticulo;
                    leer.Parameters.Add("@p", System.Data.SqlDbType.Int).Value = liga.IdProveedor;
                    codigo = ArticulosPorProveedorConsulta.NormalizarCodigo(Convert.ToString(leer.ExecuteScalar()));
                }

                using var cmd = new SqlCommand(
                    "DELETE FROM dbo.ArticulosProveedor WHERE IdArticulo = @a AND IdProveedor = @p;", cnn, trx);
                cmd.Parameters.Add("@a", System.Data.SqlDbType.Int).Value = liga.IdArticulo;
                cmd.Parameters.Add("@p", System.Data.SqlDbType.Int).Value = liga.IdProveedor;
                // Zero affected rows counts as absent and skips the audit entry, while the loop
                // continues with the other links. For example, three selected links with one
                // already deleted elsewhere give (2, 1).
                if (cmd.ExecuteNonQuery() == 0) { ausentes++; continue; }

                quitadas++;
                // The with expression copies the link but replaces its code with the one read from
                // the database, so the log records the stored code rather than the grid's.
                var avisado = liga with { CodigoProveedor = codigo };
                // The entity key joins both IDs with a hyphen, for example "15-7" for article 15
                // and supplier 7.
                AuditLogService.LogEnTrx(cnn, trx, "Compras", "QuitarLigaProveedor",
                    ArticulosPorProveedorConsulta.DetalleBitacoraQuitar(avisado),
                    "ArticuloProveedor", $"{liga.IdArticulo}-{liga.IdProveedor}",
                    "Info", $"{nameof(FrmConsultaArticulosporproveedor)}");
            }
            return (quitadas, ausentes);
        }

        /// <summary>
        /// Llave entera de una columna ID de un renglón del grid, o <c>null</c> si el
        /// renglón o la columna no están o vienen vacíos/negativos.
        /// </summary>
        private static int? Llave(DataRow? row, string campo)
        {
            // Values go through Convert.ToString and then int.TryParse. So 42 or "42" give 42,
            // while "7.0", 0, −3 or DBNull give null.
            if (row == null || !row.Table.Columns.Contains(campo)) return null;
            object? v = row[campo];
            if (v == null || v == DBNull.Value) return null;
            if (!int.TryParse(Convert.ToString(v), out int id) || id <= 0) return null;
            return id;
        }

        protected override void Dispose(bool disposing)
        {
            // components owns barManager1, so disposing it also releases the toolbar.
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Builds the toolbar and the grid: the view is read-only, selects whole rows with
        /// multi-select, shows the group panel, and sends KeyDown to GridView1_KeyDown. Button Ids
        /// are unique and need not be sequential, and MaxItemId 20 stays above the highest one
        /// used, 14.
        /// </summary>
        private void InitializeComponent()
        {
            components = new Container();
            barManager1 = new BarManager(components);
            barTools = new Bar();
            barBtnAgregar = new BarButtonItem();
            barBtnEditar = new BarButtonItem();
            barBtnEliminar = new BarButtonItem();
            barBtnExportarPdf = new BarButtonItem();
            barBtnExportarExcel = new BarButtonItem();
            barBtnVistaPrevia = new BarButtonItem();
            barBtnExportarCsv = new BarButtonItem();
            barBtnCerrar = new BarButtonItem();
            barDockControlTop = new BarDockControl();
            barDockControlBottom = new BarDockControl();
            barDockControlLeft = new BarDockControl();
            barDockControlRight = new BarDockControl();
            gridControl1 = new DevExpress.XtraGrid.GridControl();
            gridView1 = new DevExpress.XtraGrid.Views.Grid.GridView();
            ((ISupportInitialize)barManager1).BeginInit();
            ((ISupportInitialize)gridControl1).BeginInit();
            ((ISupportInitialize)gridView1).BeginInit();
            SuspendLayout();
            // 
            // barManager1
            // 
            barManager1.Bars.AddRange(new Bar[] { barTools });
            barManager1.DockControls.Add(barDockControlTop);
            barManager1.DockControls.Add(barDockControlBottom);
            barManager1.DockControls.Add(barDockControlLeft);
            barManager1.DockControls.Add(barDockControlRight);
            barManager1.Form = this;
            barManager1.Items.AddRange(new BarItem[] { barBtnAgregar, barBtnEditar, barBtnEliminar, barBtnExportarPdf, barBtnExportarExcel, barBtnVistaPrevia, barBtnExportarCsv, barBtnCerrar });
            barManager1.MainMenu = barTools;
            barManager1.MaxItemId = 20;
            // 
            // barTools
            // 
            barTools.BarName = "Tools";
            barTools.DockCol = 0;
            barTools.DockRow = 0;
            barTools.DockStyle = BarDockStyle.Top;
            barTools.LinksPersistInfo.AddRange(new LinkPersistInfo[]
            {
                new LinkPersistInfo(barBtnAgregar),
                new LinkPersistInfo(barBtnEditar),
                new LinkPersistInfo(barBtnEliminar),
                new LinkPersistInfo(barBtnExportarPdf),
                new LinkPersistInfo(barBtnExportarExcel),
                new LinkPersistInfo(barBtnVistaPrevia),
                new LinkPersistInfo(barBtnExportarCsv),
                new LinkPersistInfo(barBtnCerrar)
            });
            barTools.OptionsBar.MultiLine = true;
            barTools.OptionsBar.UseWholeRow = true;
            barTools.Text = "Tools";
            // 
            // barBtnAgregar
            // 
            barBtnAgregar.Caption = "Agregar";
            barBtnAgregar.Id = 0;
            barBtnAgregar.Name = "barBtnAgregar";
            // 
            // barBtnEditar
            // 
            barBtnEditar.Caption = "Editar";
            barBtnEditar.Id = 1;
            barBtnEditar.Name = "barBtnEditar";
            // 
            // barBtnEliminar
            // 
            barBtnEliminar.Caption = "Quitar liga";
            barBtnEliminar.Hint = "Quita la liga de los renglones elegidos (Supr). El artículo y el proveedor no se borran.";
            barBtnEliminar.Id = 2;
            barBtnEliminar.Name = "barBtnEliminar";
            // 
            // barBtnExportarPdf
            // 
            barBtnExportarPdf.Caption = "Exportar PDF";
            barBtnExportarPdf.Id = 10;
            barBtnExportarPdf.Name = "barBtnExportarPdf";
            // 
            // barBtnExportarExcel
            // 
            barBtnExportarExcel.Caption = "Exportar Excel";
            barBtnExportarExcel.Id = 11;
            barBtnExportarExcel.Name = "barBtnExportarExcel";
            // 
            // barBtnVistaPrevia
            // 
            barBtnVistaPrevia.Caption = "Vista Previa";
            barBtnVistaPrevia.Id = 13;
            barBtnVistaPrevia.Name = "barBtnVistaPrevia";
            // 
            // barBtnExportarCsv
            // 
            barBtnExportarCsv.Caption = "Exportar CSV";
            barBtnExportarCsv.Id = 14;
            barBtnExportarCsv.Name = "barBtnExportarCsv";
            // 
            // barBtnCerrar
            // 
            barBtnCerrar.Caption = "Cerrar";
            barBtnCerrar.Id = 12;
            barBtnCerrar.Name = "barBtnCerrar";
            // 
            // gridControl1
            // 
            gridControl1.Dock = DockStyle.Fill;
            gridControl1.Location = new Point(0, 24);
            gridControl1.MainView = gridView1;
            gridControl1.MenuManager = barManager1;
            gridControl1.Name = "gridControl1";
            gridControl1.Size = new Size(1000, 576);
            gridControl1.TabIndex = 4;
            gridControl1.ViewCollection.AddRange(new BaseView[] { gridView1 });
            // 
            // gridView1
            // 
            gridView1.GridControl = gridControl1;
            gridView1.Name = "gridView1";
            gridView1.OptionsBehavior.Editable = false;
            gridView1.OptionsSelection.MultiSelect = true;
            gridView1.OptionsSelection.MultiSelectMode = DevExpress.XtraGrid.Views.Grid.GridMultiSelectMode.RowSelect;
            gridView1.OptionsView.ShowGroupPanel = true;
            gridView1.KeyDown += GridView1_KeyDown;
            // 
            // FrmConsultaArticulosporproveedor
            // 
            AutoScaleDimensions = new SizeF(7F, 15F);
            AutoScaleMode = AutoScaleMode.Font;
            ClientSize = new Size(1000, 600);
            Controls.Add(gridControl1);
            Controls.Add(barDockControlLeft);
            Controls.Add(barDockControlRight);
            Controls.Add(barDockControlBottom);
            Controls.Add(barDockControlTop);
            Name = "FrmConsultaArticulosporproveedor";
            Text = "Artículos por proveedor";
            WindowState = FormWindowState.Maximized;
            ((ISupportInitialize)barManager1).EndInit();
            ((ISupportInitialize)gridControl1).EndInit();
            ((ISupportInitialize)gridView1).EndInit();
            ResumeLayout(false);
            PerformLayout();
        }
    }
}
