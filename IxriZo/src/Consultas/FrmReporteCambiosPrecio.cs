/*
 * Shows the price-change log for a chosen date range, with an optional text filter on article key
 * or name, and lists at most the five newest changes per article. Consultar checks the inputs,
 * reads the user's store scope and blocks re-entry with _consultando. It then runs Leer on a
 * worker thread. Leer opens its own connection, confirms the log table exists, appends the scope
 * filter built by CandadoSusListas, and returns a DataTable. Back on the UI thread the table is
 * bound to the grid, AplicarFormato styles the columns through Hdu, and Estado reports the
 * outcome. ExportarExcel saves the current grid to an xlsx file.
 */
using System;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using DevExpress.Utils;
using DevExpress.XtraEditors;
using DevExpress.XtraEditors.Controls;
using DevExpress.XtraGrid;
using DevExpress.XtraGrid.Columns;
using DevExpress.XtraGrid.Views.Grid;
using Microsoft.Data.SqlClient;
using IxriZo.Configuracion;
using IxriZo.Diagnostico;
using IxriZo.Helpers;

namespace IxriZo.Consultas
{
    public sealed class FrmReporteCambiosPrecio : XtraForm
    {
        private const string Titulo = "Cambios de precio";
        private const string TextoConsultar = "Consultar";
        /// <summary>
        /// Set and cleared only on the UI thread by Consultar. While a read is in flight, a second
        /// click or an Enter in the filter returns at once instead of starting a parallel query.
        /// </summary>
        private bool _consultando;

        private IContainer components;
        private FlowLayoutPanel flpFiltros;
        private TableLayoutPanel tlpDesde;
        private LabelControl lblDesde;
        private DateEdit dtDesde;
        private TableLayoutPanel tlpHasta;
        private LabelControl lblHasta;
        private DateEdit dtHasta;
        private TableLayoutPanel tlpBuscar;
        private LabelControl lblBuscar;
        private TextEdit txtBuscar;
        private SimpleButton btnConsultar;
        private SimpleButton btnExportar;
        private LabelControl lblEstado;
        private GridControl grid;
        private GridView view;

        public FrmReporteCambiosPrecio()
        {
            InitializeComponent();
            ConfigurarUi();
        }

        private void ConfigurarUi()
        {
            // The default period runs from the first day of the current month through today. For
            // example, on day 17 of a month Desde is day 1 and Hasta is day 17 of that month.
            var ahora = HorarioSistema.Ahora().Date;
            dtDesde.EditValue = new DateTime(ahora.Year, ahora.Month, 1);
            dtHasta.EditValue = ahora;

            // Ventana redimensionable: en resoluciones bajas el contenido se hace scrollable en vez de comprimirse.
            Helpers.UiReflujo.ScrollCuandoNoCabe(this, 180);
        }

        private void btnConsultar_Click(object sender, EventArgs e) => Consultar();

        private void btnExportar_Click(object sender, EventArgs e) => ExportarExcel();

        // Enter en el filtro de clave/artículo = Consultar (no deja el timbre de error suelto de Windows).
        private void txtBuscar_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.KeyCode != Keys.Enter) return;
            e.Handled = true;
            e.SuppressKeyPress = true;
            Consultar();
        }

        // La consulta corre fuera del hilo de la UI y trae solo los últimos 5 cambios por artículo
        // (ventana ROW_NUMBER) dentro del periodo elegido.
        private async void Consultar()
        {
            if (_consultando) return; // doble clic: no apilar dos consultas

            // A cleared date editor holds no DateTime, so the pattern fails and the query is not
            // started.
            if (dtDesde.EditValue is not DateTime d || dtHasta.EditValue is not DateTime h)
            {
                XtraMessageBox.Show(this, "Elija las fechas «Desde» y «Hasta» y vuelva a presionar Consultar.",
                    Titulo, MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            // Times are dropped so the SQL range covers whole days from Desde through Hasta.
            var desde = d.Date;
            var hasta = h.Date;
            if (hasta < desde)
            {
                XtraMessageBox.Show(this, "La fecha «Hasta» es anterior a la fecha «Desde». Corrija el periodo y vuelva a presionar Consultar.",
                    Titulo, MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            // A text of only spaces becomes empty, which the SQL treats as no text filter.
            var buscar = (txtBuscar.Text ?? string.Empty).Trim();
            // Franquicia: con alcance restringido la bitácora se acota a las tiendas que el usuario puede ver.
            var alca = Franquicias.FranquiciaReportGuard.AlcanceTiendas();
            // Null means no restriction. A restricted scope is copied to a list before the worker
            // thread uses it. An empty list hides every row (see CandadoSusListas).
            IReadOnlyCollection<int> susTiendas = alca.Restringido ? alca.Tiendas.ToList() : null;

            _consultando = true;
            btnConsultar.Enabled = false;
            btnConsultar.Text = "Consultando…";
            UseWaitCursor = true;
            Estado("Consultando la bitácora de precios…");

            try
            {
                // After the await, execution continues on the UI thread, where the grid and labels
                // are updated. The form may have been closed during the wait, so it is checked
                // before anything is touched.
                var tabla = await Task.Run(() => Leer(desde, hasta, buscar, susTiendas));
                if (IsDisposed) return;

                // Null and an empty table mean different things: null means the log table does not
                // exist, while zero rows means no changes in the period.
                if (tabla == null)
                {
                    // Si esta base todavía no tiene la bitácora de precios, lo decimos claro.
                    grid.DataSource = null;
                    Estado("Esta base todavía no tiene la bitácora de precios: se crea al actualizar la base de datos (Verificar/Reparar tablas). Hasta entonces no hay cambios de precio que consultar.", Helpers.ColorSemantico.Neutro);
                    return;
                }

                grid.DataSource = tabla;
                AplicarFormato();
                Estado(tabla.Rows.Count == 0
                    ? "No hay cambios de precio registrados en el periodo elegido. La bitácora registra los cambios hechos en «Actualizar precios» cuando está marcada la casilla «Guardar historial de cambios de precio» (Configuración del sistema)."
                    : $"{tabla.Rows.Count:N0} cambio(s) de precio: los últimos 5 de cada artículo en el periodo.");
            }
            catch (Exception ex)
            {
                if (IsDisposed) return;
                grid.DataSource = null;
                // The context string records the filters used. The returned folio is repeated in
                // the status line so the user can quote it.
                var folio = ErroresUi.Mostrar(this, "FrmReporteCambiosPrecio.Consultar",
                    "No se pudieron consultar los cambios de precio.", ex,
                    $"desde {desde:yyyy-MM-dd} hasta {hasta:yyyy-MM-dd} buscar '{buscar}'");
                Estado("No se pudo consultar (folio " + folio + "). Revise la conexión y vuelva a presionar Consultar.", Helpers.ColorSemantico.Neutro);
            }
            finally
            {
                // The flag is reset on success, error or an early return. Controls are restored
                // only while the form still exists.
                _consultando = false;
                if (!IsDisposed)
                {
                    UseWaitCursor = false;
                    btnConsultar.Text = TextoConsultar;
                    btnConsultar.Enabled = true;
                }
            }
        }

        // Corre en segundo plano: SqlCommand propio y filtros como parámetros.
        // Devuelve null si la tabla BitacoraPrecios aún no existe.
        private static DataTable Leer(DateTime desde, DateTime hasta, string buscar, IReadOnlyCollection<int> susTiendas)
        {
            // The connection is disposed when Leer returns, including the early null return below.
            using var cnn = SqlConnectionFactory.OpenNew("Leer",
                @"C:\ixrizo-inst\IxriZo\Consultas\FrmReporteCambiosPrecio.cs");
            if (!ObjetoExiste(cnn, "dbo.BitacoraPrecios")) return null;

            // The scope fragment is concatenated into the innermost WHERE, so it narrows rows
            // before they are numbered per article.
            string sus = CandadoSusListas(cnn, susTiendas);

            // The log's own key is used unless it is null or empty, in which case the article's
            // key is used. Net prices fall back to the plain price columns. The upper bound is
            // exclusive on the day after Hasta, so Hasta = day 10 keeps all of day 10. ROW_NUMBER
            // numbers each article's rows newest first, with ties broken by log Id, and rn <= 5
            // keeps the latest five.
            string sql = @"
SELECT Clave, Articulo, [Precio neto], [Precio neto nuevo], Usuario, Fecha, Hora
FROM (
  SELECT a2.*, ROW_NUMBER() OVER (PARTITION BY a2.IdArticulo ORDER BY a2.OrdFecha DESC, a2.OrdId DESC) AS rn
  FROM (
     SELECT b.IdArticulo,
            ISNULL(NULLIF(b.Clave,''), a.Clave) AS Clave,
            ISNULL(a.Nombre,'') AS Articulo,
            CAST(COALESCE(b.PrecioNetoAnterior, b.PrecioAnterior) AS decimal(18,2)) AS [Precio neto],
            CAST(COALESCE(b.PrecioNetoNuevo,   b.PrecioNuevo)   AS decimal(18,2)) AS [Precio neto nuevo],
            ISNULL(b.Usuario,'') AS Usuario,
            CAST(b.Fecha AS date) AS Fecha,
            CONVERT(varchar(8), b.Fecha, 108) AS Hora,
            b.Fecha AS OrdFecha, b.Id AS OrdId
     FROM dbo.BitacoraPrecios b
     LEFT JOIN dbo.Articulos a ON a.IdArticulo = b.IdArticulo
     WHERE b.Fecha >= @Desde AND b.Fecha < DATEADD(DAY,1,@Hasta)
       AND (@Buscar='' OR ISNULL(NULLIF(b.Clave,''),a.Clave) LIKE '%'+@Buscar+'%' OR a.Nombre LIKE '%'+@Buscar+'%')" + sus + @"
  ) a2
) q
WHERE q.rn <= 5
ORDER BY Articulo, Fecha DESC, Hora DESC;";

            // The command timeout is 120 seconds.
            using var cmd = new SqlCommand(sql, cnn)
            {
                CommandTimeout = 120,
            };
            cmd.Parameters.AddWithValue("@Desde", desde);
            cmd.Parameters.AddWithValue("@Hasta", hasta);
            cmd.Parameters.AddWithValue("@Buscar", buscar);
            // Dates and search text travel as parameters. Only the scope fragment, made of
            // integers and fixed text, is concatenated into the SQL.
            return ConsultaSqlDiag.Llenar(cmd, "FrmReporteCambiosPrecio");
        }

        /// <summary>
        /// Runs after binding, once the grid has columns for the DataTable fields. Hdu skips any
        /// field name without a column.
        /// </summary>
        private void AplicarFormato()
        {
            Hdu("Clave", "Clave", 110);
            Hdu("Articulo", "Artículo", 280);
            Hdu("Precio neto", "Precio neto", 110, "$#,##0.00");
            Hdu("Precio neto nuevo", "Precio neto nuevo", 120, "$#,##0.00");
            Hdu("Usuario", "Usuario", 160);
            Hdu("Fecha", "Fecha", 100);
            Hdu("Hora", "Hora", 80);
        }

        private void ExportarExcel()
        {
            // The view has no rows before the first query, after a failed query or when the period
            // is empty.
            if (view.RowCount == 0)
            {
                XtraMessageBox.Show(this, "La lista está vacía. Elija el periodo, presione Consultar y después exporte.",
                    Titulo, MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            try
            {
                // The suggested file name carries the current timestamp, so repeated exports do
                // not propose the same name.
                using var sfd = new SaveFileDialog { Filter = "Excel (*.xlsx)|*.xlsx", FileName = $"CambiosPrecio_{HorarioSistema.Ahora():yyyyMMdd_HHmmss}.xlsx" };
                if (sfd.ShowDialog(this) != DialogResult.OK) return;
                // Writes the rows and columns as the grid currently shows them.
                grid.ExportToXlsx(sfd.FileName);
            }
            catch (Exception ex)
            {
                ErroresUi.Mostrar(this, "FrmReporteCambiosPrecio.Exportar",
                    "No se pudo exportar la lista de cambios de precio a Excel.", ex);
            }
        }

        private void Estado(string texto, Color? tono = null)
        {
            lblEstado.Text = texto;
            // With a tone, the label takes the soft background and text colors from
            // ColorSemantico.Suave. Without one, both Use flags are cleared and the label returns
            // to its default look.
            if (tono is { } t)
            {
                var (fondo, letra) = ColorSemantico.Suave(t);
                lblEstado.Appearance.BackColor = fondo;
                lblEstado.Appearance.ForeColor = letra;
                lblEstado.Appearance.Options.UseBackColor = true;
                lblEstado.Appearance.Options.UseForeColor = true;
            }
            else
            {
                lblEstado.Appearance.Options.UseBackColor = false;
                lblEstado.Appearance.Options.UseForeColor = false;
            }
        }

        private void Hdu(string field, string caption, int width, string num = null)
        {
            // A missing column leaves the grid unchanged instead of throwing.
            if (view.Columns[field] is not GridColumn col) return;
            col.Caption = caption;
            col.Width = width;
            // Numeric columns get the currency mask and right alignment. For example, 1234.5 shows
            // as $1,234.50.
            if (num != null)
            {
                col.DisplayFormat.FormatType = FormatType.Numeric;
                col.DisplayFormat.FormatString = num;
                col.AppearanceCell.TextOptions.HAlignment = HorzAlignment.Far;
            }
        }

        // Franquicia: filtro extra de la bitácora según las tiendas que el usuario puede ver.
        // Se ve un cambio sin lista, uno registrado en sus tiendas, uno de una lista asignada a sus tiendas o cajas,
        // y uno de una lista sin ninguna asignación activa (lista para todo el sistema).
        private static string CandadoSusListas(SqlConnection cnn, IReadOnlyCollection<int> susTiendas)
        {
            // Three outcomes: null returns an empty fragment, so nothing is filtered; an empty
            // list returns a condition that is always false; otherwise an OR of branches is
            // returned.
            if (susTiendas == null) return string.Empty;       // sin restricción: lo ve todo
            if (susTiendas.Count == 0) return " AND 1=0";      // restringido sin tiendas: lo oculta todo
            // Duplicates are removed and ids sorted. For example, stores {3,1,3} become "1,3".
            var lista = string.Join(",", susTiendas.Distinct().OrderBy(x => x));
            bool tieneTiendaBit = ColumnaExiste(cnn, "BitacoraPrecios", "IdTienda");
            // Without a price-list column, only the store column can decide. If that column is
            // also missing, every row is hidden.
            if (!ColumnaExiste(cnn, "BitacoraPrecios", "IdListaPrecio"))
                return tieneTiendaBit ? " AND b.IdTienda IN (" + lista + ")" : " AND 1=0";

            bool hayAlt = ObjetoExiste(cnn, "dbo.AsignacionListaTienda");
            // The cash-register branch also needs Cajas.IdTienda to map registers to stores.
            bool hayAlc = ObjetoExiste(cnn, "dbo.AsignacionListaCaja") && ColumnaExiste(cnn, "Cajas", "IdTienda");

            var ramas = new List<string> { "b.IdListaPrecio IS NULL" };
            if (tieneTiendaBit)
                ramas.Add("b.IdTienda IN (" + lista + ")");
            if (hayAlt)
                ramas.Add("b.IdListaPrecio IN (SELECT alt.IdListaPrecio FROM dbo.AsignacionListaTienda alt WHERE ISNULL(alt.Activo,1) = 1 AND alt.IdTienda IN (" + lista + "))");
            if (hayAlc)
                ramas.Add("b.IdListaPrecio IN (SELECT alc.IdListaPrecio FROM dbo.AsignacionListaCaja alc JOIN dbo.Cajas cj ON cj.IdCaja = alc.IdCaja WHERE ISNULL(alc.Activo,1) = 1 AND cj.IdTienda IN (" + lista + "))");

            // A list counts as system-wide when it has no active row in any assignment table that
            // exists. The register check here needs only the table, not the Cajas column.
            var sinAsignacion = new List<string>();
            if (hayAlt)
                sinAsignacion.Add("NOT EXISTS (SELECT 1 FROM dbo.AsignacionListaTienda xt WHERE xt.IdListaPrecio = b.IdListaPrecio AND ISNULL(xt.Activo,1) = 1)");
            if (ObjetoExiste(cnn, "dbo.AsignacionListaCaja"))
                sinAsignacion.Add("NOT EXISTS (SELECT 1 FROM dbo.AsignacionListaCaja xc WHERE xc.IdListaPrecio = b.IdListaPrecio AND ISNULL(xc.Activo,1) = 1)");
            // If neither assignment table exists, 1=1 makes every row with a price list visible.
            ramas.Add(sinAsignacion.Count == 0 ? "1=1" : "(" + string.Join(" AND ", sinAsignacion) + ")");

            return " AND (" + string.Join(" OR ", ramas) + ")";
        }

        /// <summary>
        /// COL_LENGTH returns NULL when the table or the column is missing, so both cases give
        /// false. The table name is always prefixed with dbo.
        /// </summary>
        private static bool ColumnaExiste(SqlConnection cnn, string tabla, string columna)
        {
            using var cmd = new SqlCommand(
                "SELECT CASE WHEN COL_LENGTH(@t, @c) IS NULL THEN 0 ELSE 1 END", cnn);
            cmd.Parameters.AddWithValue("@t", "dbo." + tabla);
            cmd.Parameters.AddWithValue("@c", columna);
            return Convert.ToInt32(cmd.ExecuteScalar() ?? 0) == 1;
        }

        /// <summary>
        /// The 'U' type restricts the match to user tables, so a view with that name gives false.
        /// </summary>
        private static bool ObjetoExiste(SqlConnection cnn, string objeto)
        {
            using var cmd = new SqlCommand("SELECT CASE WHEN OBJECT_ID(@o,'U') IS NULL THEN 0 ELSE 1 END", cnn);
            cmd.Parameters.AddWithValue("@o", objeto);
            return Convert.ToInt32(cmd.ExecuteScalar() ?? 0) == 1;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
                components.Dispose();
            base.Dispose(disposing);
        }

        /// <summary>
        /// Every BeginInit and SuspendLayout here is matched by an EndInit or ResumeLayout at the
        /// end. The grid is added before the filter bar and status label, so it docks last and
        /// fills the space they leave.
        /// </summary>
        private void InitializeComponent()
        {
            flpFiltros = new FlowLayoutPanel();
            tlpDesde = new TableLayoutPanel();
            lblDesde = new LabelControl();
            dtDesde = new DateEdit();
            tlpHasta = new TableLayoutPanel();
            lblHasta = new LabelControl();
            dtHasta = new DateEdit();
            tlpBuscar = new TableLayoutPanel();
            lblBuscar = new LabelControl();
            txtBuscar = new TextEdit();
            btnConsultar = new SimpleButton();
            btnExportar = new SimpleButton();
            lblEstado = new LabelControl();
            grid = new GridControl();
            view = new GridView();
            flpFiltros.SuspendLayout();
            tlpDesde.SuspendLayout();
            ((ISupportInitialize)dtDesde.Properties.CalendarTimeProperties).BeginInit();
            ((ISupportInitialize)dtDesde.Properties).BeginInit();
            tlpHasta.SuspendLayout();
            ((ISupportInitialize)dtHasta.Properties.CalendarTimeProperties).BeginInit();
            ((ISupportInitialize)dtHasta.Properties).BeginInit();
            tlpBuscar.SuspendLayout();
            ((ISupportInitialize)txtBuscar.Properties).BeginInit();
            ((ISupportInitialize)grid).BeginInit();
            ((ISupportInitialize)view).BeginInit();
            SuspendLayout();

            // flpFiltros
            flpFiltros.AutoSize = true;
            flpFiltros.AutoSizeMode = AutoSizeMode.GrowOnly;
            flpFiltros.Controls.Add(tlpDesde);
            flpFiltros.Controls.Add(tlpHasta);
            flpFiltros.Controls.Add(tlpBuscar);
            flpFiltros.Controls.Add(btnConsultar);
            flpFiltros.Controls.Add(btnExportar);
            flpFiltros.Dock = DockStyle.Top;
            flpFiltros.Name = "flpFiltros";
            flpFiltros.Padding = new Padding(8, 6, 8, 4);
            flpFiltros.TabIndex = 0;

            // tlpDesde
            tlpDesde.Anchor = AnchorStyles.Left;
            tlpDesde.AutoSize = true;
            tlpDesde.AutoSizeMode = AutoSizeMode.GrowOnly;
            tlpDesde.ColumnCount = 2;
            tlpDesde.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            tlpDesde.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            tlpDesde.Controls.Add(lblDesde, 0, 0);
            tlpDesde.Controls.Add(dtDesde, 1, 0);
            tlpDesde.Margin = new Padding(0, 3, 12, 3);
            tlpDesde.Name = "tlpDesde";
            tlpDesde.RowCount = 1;
            tlpDesde.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            tlpDesde.TabIndex = 0;

            // lblDesde
            lblDesde.Anchor = AnchorStyles.Left;
            lblDesde.Margin = new Padding(0, 3, 6, 3);
            lblDesde.Name = "lblDesde";
            lblDesde.TabIndex = 0;
            lblDesde.Text = "Desde:";

            // dtDesde
            dtDesde.Anchor = AnchorStyles.Left;
            dtDesde.EditValue = null;
            dtDesde.Margin = new Padding(0, 3, 0, 3);
            dtDesde.Name = "dtDesde";
            dtDesde.Properties.Buttons.AddRange(new EditorButton[] { new EditorButton(ButtonPredefines.Combo) });
            dtDesde.Properties.CalendarTimeProperties.Buttons.AddRange(new EditorButton[] { new EditorButton() });
            dtDesde.Properties.DisplayFormat.FormatString = "dd/MM/yyyy";
            dtDesde.Properties.DisplayFormat.FormatType = FormatType.DateTime;
            dtDesde.Properties.EditFormat.FormatString = "dd/MM/yyyy";
            dtDesde.Properties.EditFormat.FormatType = FormatType.DateTime;
            dtDesde.Size = new Size(130, 24);
            dtDesde.TabIndex = 1;

            // tlpHasta
            tlpHasta.Anchor = AnchorStyles.Left;
            tlpHasta.AutoSize = true;
            tlpHasta.AutoSizeMode = AutoSizeMode.GrowOnly;
            tlpHasta.ColumnCount = 2;
            tlpHasta.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            tlpHasta.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            tlpHasta.Controls.Add(lblHasta, 0, 0);
            tlpHasta.Controls.Add(dtHasta, 1, 0);
            tlpHasta.Margin = new Padding(0, 3, 12, 3);
            tlpHasta.Name = "tlpHasta";
            tlpHasta.RowCount = 1;
            tlpHasta.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            tlpHasta.TabIndex = 1;

            // lblHasta
            lblHasta.Anchor = AnchorStyles.Left;
            lblHasta.Margin = new Padding(0, 3, 6, 3);
            lblHasta.Name = "lblHasta";
            lblHasta.TabIndex = 0;
            lblHasta.Text = "Hasta:";

            // dtHasta
            dtHasta.Anchor = AnchorStyles.Left;
            dtHasta.EditValue = null;
            dtHasta.Margin = new Padding(0, 3, 0, 3);
            dtHasta.Name = "dtHasta";
            dtHasta.Properties.Buttons.AddRange(new EditorButton[] { new EditorButton(ButtonPredefines.Combo) });
            dtHasta.Properties.CalendarTimeProperties.Buttons.AddRange(new EditorButton[] { new EditorButton() });
            dtHasta.Properties.DisplayFormat.FormatString = "dd/MM/yyyy";
            dtHasta.Properties.DisplayFormat.FormatType = FormatType.DateTime;
            dtHasta.Properties.EditFormat.FormatString = "dd/MM/yyyy";
            dtHasta.Properties.EditFormat.FormatType = FormatType.DateTime;
            dtHasta.Size = new Size(130, 24);
            dtHasta.TabIndex = 1;

            // tlpBuscar
            tlpBuscar.Anchor = AnchorStyles.Left;
            tlpBuscar.AutoSize = true;
            tlpBuscar.AutoSizeMode = AutoSizeMode.GrowOnly;
            tlpBuscar.ColumnCount = 2;
            tlpBuscar.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            tlpBuscar.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            tlpBuscar.Controls.Add(lblBuscar, 0, 0);
            tlpBuscar.Controls.Add(txtBuscar, 1, 0);
            tlpBuscar.Margin = new Padding(0, 3, 12, 3);
            tlpBuscar.Name = "tlpBuscar";
            tlpBuscar.RowCount = 1;
            tlpBuscar.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            tlpBuscar.TabIndex = 2;

            // lblBuscar
            lblBuscar.Anchor = AnchorStyles.Left;
            lblBuscar.Margin = new Padding(0, 3, 6, 3);
            lblBuscar.Name = "lblBuscar";
            lblBuscar.TabIndex = 0;
            lblBuscar.Text = "Buscar:";

            // txtBuscar
            txtBuscar.Anchor = AnchorStyles.Left;
            txtBuscar.Margin = new Padding(0, 3, 0, 3);
            txtBuscar.Name = "txtBuscar";
            txtBuscar.Properties.NullValuePrompt = "Clave o nombre";
            txtBuscar.Size = new Size(180, 24);
            txtBuscar.TabIndex = 1;
            txtBuscar.KeyDown += txtBuscar_KeyDown;

            // btnConsultar
            btnConsultar.Anchor = AnchorStyles.Left;
            btnConsultar.Margin = new Padding(0, 3, 12, 3);
            btnConsultar.Name = "btnConsultar";
            btnConsultar.Size = new Size(110, 28);
            btnConsultar.TabIndex = 3;
            btnConsultar.Text = TextoConsultar;
            btnConsultar.Click += btnConsultar_Click;

            // btnExportar
            btnExportar.Anchor = AnchorStyles.Left;
            btnExportar.Margin = new Padding(0, 3, 12, 3);
            btnExportar.Name = "btnExportar";
            btnExportar.Size = new Size(130, 28);
            btnExportar.TabIndex = 4;
            btnExportar.Text = "Exportar Excel";
            btnExportar.Click += btnExportar_Click;

            // lblEstado
            lblEstado.Appearance.Options.UseTextOptions = true;
            lblEstado.Appearance.TextOptions.WordWrap = WordWrap.Wrap;
            lblEstado.AutoSizeMode = LabelAutoSizeMode.Vertical;
            lblEstado.Dock = DockStyle.Bottom;
            lblEstado.Name = "lblEstado";
            lblEstado.Padding = new Padding(10, 5, 10, 5);
            lblEstado.TabIndex = 2;
            lblEstado.Text = "Elija el periodo y presione Consultar.";

            // grid
            grid.Dock = DockStyle.Fill;
            grid.MainView = view;
            grid.Name = "grid";
            grid.TabIndex = 1;
            grid.ViewCollection.AddRange(new DevExpress.XtraGrid.Views.Base.BaseView[] { view });

            // view
            view.GridControl = grid;
            view.Name = "view";
            view.OptionsBehavior.Editable = false;
            view.OptionsView.ColumnAutoWidth = false;
            view.OptionsView.ShowGroupPanel = false;

            // FrmReporteCambiosPrecio
            ClientSize = new Size(984, 601);
            Controls.Add(grid);
            Controls.Add(flpFiltros);
            Controls.Add(lblEstado);
            MinimumSize = new Size(720, 440);
            Name = "FrmReporteCambiosPrecio";
            StartPosition = FormStartPosition.CenterScreen;
            Text = Titulo;

            flpFiltros.ResumeLayout(false);
            flpFiltros.PerformLayout();
            tlpDesde.ResumeLayout(false);
            tlpDesde.PerformLayout();
            ((ISupportInitialize)dtDesde.Properties.CalendarTimeProperties).EndInit();
            ((ISupportInitialize)dtDesde.Properties).EndInit();
            tlpHasta.ResumeLayout(false);
            tlpHasta.PerformLayout();
            ((ISupportInitialize)dtHasta.Properties.CalendarTimeProperties).EndInit();
            ((ISupportInitialize)dtHasta.Properties).EndInit();
            tlpBuscar.ResumeLayout(false);
            tlpBuscar.PerformLayout();
            ((ISupportInitialize)txtBuscar.Properties).EndInit();
            ((ISupportInitialize)grid).EndInit();
            ((ISupportInitialize)view).EndInit();
            ResumeLayout(false);
            PerformLayout();
        }
    }
}
