/*
 * Builds the restaurant sales reports and shows them in one grid. The filter bar's Consultar event
 * runs Consultar, which probes the optional columns the database has and then takes one of two
 * paths. Most reports get their SQL from ArmarSql. The salon heat maps go to ConsultarCalorSalon,
 * and the table plan goes on to ConsultarPlano. The filled DataTable may be reshaped first
 * (platform commission, tip columns per payment form, a mesero-by-group matrix); it then replaces
 * the grid's data source, and the columns, footer summaries, heat colors and bottom label are
 * rebuilt from it. State shared across calls: _yaConsulto picks the empty-grid message,
 * _ventanaConsultada and the selected rows feed the mesero print, _propinaNoLeida feeds the
 * footer, and _plano keeps a single plan window, while changing the report type, the measure or
 * clearing the filters calls Vaciar so no stale result stays on screen.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;
using DevExpress.Data;
using DevExpress.XtraEditors;
using DevExpress.XtraGrid;
using DevExpress.XtraGrid.Columns;
using DevExpress.XtraGrid.Views.Base;
using Microsoft.Data.SqlClient;
using IxriZo.Cajas;
using IxriZo.Configuracion;
using IxriZo.Consultas;
using IxriZo.Core.Plataformas;
using IxriZo.Core.Reportes;
using IxriZo.Core.Restaurante;
using IxriZo.Diagnostico;
using IxriZo.Helpers;
using static IxriZo.Helpers.Diseno;

namespace IxriZo.Restaurante
{
    /// <summary>
    /// Reportes de venta exclusivos del restaurante: por mesero, mesa, zona, articulo, plataforma y
    /// fecha, mas los mapas de calor. Todo sale de la orden CERRADA (status 5). Una consulta que no
    /// anda no tira el programa: avisa y el resto de la ventana sigue.
    /// </summary>
    public sealed class ReportesRestauranteFrm : XtraForm
    {
        /// <summary>
        /// The single plan window: ConsultarPlano creates it when it is null or already disposed
        /// and otherwise reloads it, so repeated queries never open a second plan.
        /// </summary>
        private FrmMapaCalorPlano? _plano;

        /// <summary>
        /// The Tipo values are the indexes of the items in _cmbTipo and of the Preguntas array, so
        /// adding, removing or moving a report means changing all three together; EsCalor,
        /// EsCalorSalon and EsCalorSalonEnRejilla test ranges of these numbers, so each family must
        /// stay contiguous.
        /// </summary>
        private const int TipoMesero = 0;
        private const int TipoMesa = 1;
        private const int TipoZona = 2;
        private const int TipoArticulos = 3;
        private const int TipoTiempos = 4;
        private const int TipoPlataforma = 5;
        private const int TipoCategoria = 6;
        private const int TipoFamilia = 7;
        private const int TipoSubfamilia = 8;
        private const int TipoPorFecha = 9;

        /// <summary>Comandas y comensales de cada mesa.</summary>
        private const int TipoComensalesMesa = 10;

        // Los mapas de calor: una tabla con los grupos como columnas y los meseros como renglones,
        // con un color mas fuerte donde se vende mas.
        private const int TipoCalorCategoria = 11;
        private const int TipoCalorFamilia = 12;
        private const int TipoCalorSubfamilia = 13;
        private const int TipoCalorArticulo = 14;

        /// <summary>Lo que vendio cada mesero, articulo por articulo.</summary>
        private const int TipoMeseroArticulo = 15;

        // Los mapas de calor del SALON: a la izquierda una zona o una mesa, arriba una hora o un dia
        // de la semana.
        /// <summary>Venta de cada zona a cada hora.</summary>
        private const int TipoCalorZonaHora = 16;

        /// <summary>El mismo mapa de calor, pero mesa por mesa.</summary>
        private const int TipoCalorMesaHora = 17;

        /// <summary>
        /// Rows by zone (18) or by table (19), with the columns taken from the same moment
        /// expression as the hour maps, turned into a weekday.
        /// </summary>
        private const int TipoCalorZonaDia = 18;
        private const int TipoCalorMesaDia = 19;

        // El mismo mapa de calor del SALON, con renglon de zona o de mesa y columna de categoria.
        private const int TipoCalorZonaCategoria = 20;
        private const int TipoCalorMesaCategoria = 21;

        // El salon pintado: cada mesa en su lugar, en su zona, de un color por venta.
        private const int TipoCalorPlano = 22;

        // Solo las columnas mas vendidas; el resto se junta en "Otros".
        internal const int ColumnasCalor = 25;

        /// <summary>Con que medida se CONSULTO el calor del salon (Venta, Comensales o Cuentas).</summary>
        private MedidaCalor _medidaConsultada = MedidaCalor.Venta;

        /// <summary>
        /// Money format for grid cells, footers and the bottom label; the label text is built with
        /// InvariantCulture, so there it always reads with a comma for thousands and a dot for
        /// decimals, e.g. 2320.5 becomes "$2,320.50".
        /// </summary>
        private const string FormatoImporte = "$#,##0.00";

        /// <summary>Aviso que aparece antes de la primera consulta y cuando no hay renglones: un
        /// reporte en blanco sin explicacion parece que el programa no hizo nada.</summary>
        private const string Aviso =
            "Elija el reporte, las fechas y la tienda, y presione Consultar.";

        /// <summary>
        /// Mounted in ConfigurarUi; it supplies the date range and the store choice, and builds the
        /// WHERE fragment against the command it is handed for every query, the tip query included.
        /// </summary>
        private FiltroMovimientosBar _filtros = null!;
        /// <summary>
        /// False until a query binds a result; View_CustomDrawEmptyForeground uses it to choose
        /// between Aviso and the "no comandas" text, and Vaciar sets it back to false.
        /// </summary>
        private bool _yaConsulto;
        /// <summary>
        /// Set by AgregarPropinas when the tip query throws; Consultar resets it before each run so
        /// an earlier failure does not stay in the footer.
        /// </summary>
        private bool _propinaNoLeida;
        /// <summary>
        /// The date window of the last mesero query, kept apart from the bar so printing uses the
        /// dates that produced the rows on screen even if the bar was changed afterwards; it is
        /// null for any other report or after Vaciar, and then printing is refused.
        /// </summary>
        private VentanaReporteMesero? _ventanaConsultada;

        /// <summary>Prefijo con el que salen las columnas de propina por forma de pago.</summary>
        internal const string PrefijoPropinaForma = "Propina · ";

        private System.ComponentModel.IContainer? components;
        private System.Windows.Forms.FlowLayoutPanel pnlOpciones = null!;
        private DevExpress.XtraEditors.LabelControl lblTipo = null!;
        private DevExpress.XtraEditors.ComboBoxEdit _cmbTipo = null!;
        private DevExpress.XtraEditors.LabelControl lblMedida = null!;
        /// <summary>
        /// Visible only for the salon maps (see PintarPregunta); its index is read through
        /// MedidaElegida.
        /// </summary>
        private DevExpress.XtraEditors.ComboBoxEdit _cmbMedida = null!;
        private DevExpress.XtraEditors.SimpleButton btnExportar = null!;
        private DevExpress.XtraEditors.SimpleButton btnImprimirMesero = null!;
        private DevExpress.XtraEditors.CheckEdit chkPorCategoria = null!;
        private DevExpress.XtraEditors.CheckEdit chkPorArticulo = null!;
        private DevExpress.XtraEditors.LabelControl lblPregunta = null!;
        private DevExpress.XtraGrid.GridControl _grid = null!;
        /// <summary>
        /// Has no designed columns: each query clears the columns and format rules and lets the new
        /// DataTable create them, so every formatting step has to run after the binding.
        /// </summary>
        private DevExpress.XtraGrid.Views.Grid.GridView _view = null!;
        private DevExpress.XtraEditors.LabelControl _lblTotal = null!;

        /// <summary>
        /// La medida del calor del salon (venta, comensales o cuentas) elegida en _cmbMedida.
        /// </summary>
        private MedidaCalor MedidaElegida
        {
            get
            {
                var i = _cmbMedida.SelectedIndex;
                // The index is cast straight to MedidaCalor, so the combo's items (Venta,
                // Comensales, Cuentas) must stay in the enum's order; -1 for no selection or any
                // index above Cuentas falls back to Venta.
                return i < 0 || i > (int)MedidaCalor.Cuentas ? MedidaCalor.Venta : (MedidaCalor)_cmbMedida.SelectedIndex;
            }
        }

        /// <summary>
        /// Runs the salon maps (types 16 to 22) on the open connection and on the command whose
        /// WHERE fragment Consultar built, which is why the same cmd is reused here. The plan
        /// branches off to ConsultarPlano. The other maps read one row per cell, pivot the cells
        /// into a wide table with MapaCalorMesas.Pivotear, and get their own formatting, colors and
        /// footer. A missing category column stops with a message after clearing the grid.
        /// </summary>
        private void ConsultarCalorSalon(Microsoft.Data.SqlClient.SqlConnection cnn,
                                         Microsoft.Data.SqlClient.SqlCommand cmd,
                                         int tipo, string where, bool hayTienda, bool zonasPorClave, string viva)
        {
            var medida = MedidaElegida;
            // Sin la columna de apertura, la hora y el dia salen del cobro.
            var hayApertura = ReporteFiltros.ColExiste(cnn, "MaestroComandas", "FechaApertura");
            // The moment expression is passed to HoraSql or DiaSemanaSql; with an opening column,
            // a comanda that has no opening time still falls back to its close time, so it keeps
            // its hour and day cell.
            var momento = hayApertura ? "COALESCE(mc.FechaApertura, mc.FechaCierre)" : "mc.FechaCierre";

            // The plan must be caught before EjeDe is used below: EjeDe sends every type that is
            // not an hour or day map, the plan included, to EjeCalor.Categoria.
            if (tipo == TipoCalorPlano)
            {
                ConsultarPlano(cnn, cmd, where, hayTienda, zonasPorClave, viva, medida);
                return;
            }

            (string Clave, string Join, string Etiqueta)? categoria = null;
            if (EjeDe(tipo) == EjeCalor.Categoria)
            {
                // Sin la categoria en los articulos no hay nada que cruzar: aviso claro y sin pintar.
                if (!ReporteFiltros.ColExiste(cnn, "Articulos", "IdCategoria"))
                {
                    // Cleared first so the previous map does not stay under the message.
                    Vaciar();
                    XtraMessageBoxMostrar("En esta base los artículos no tienen categoría: no hay con qué " +
                        "cruzar.");
                    return;
                }

                // The catalog name is used only when Categorias has both the key and Nombre;
                // otherwise ExpresionAgrupador labels each column by its key, e.g. "Categoría 4".
                var hayCtgNombre = ReporteFiltros.ColExiste(cnn, "Categorias", "IdCategoria") &&
                                   ReporteFiltros.ColExiste(cnn, "Categorias", "Nombre");
                categoria = ExpresionAgrupador("IdCategoria", "Categorias", "Categoría",
                    "(sin categoría)", hayCtgNombre);
            }

            cmd.CommandText = ArmarSqlCalorSalon(EjeDe(tipo), PorMesa(tipo), medida,
                hayTienda, zonasPorClave, where, viva, categoria, momento);

            var dt = new DataTable();
            // The connection is already open, and Fill leaves an open connection open, so it is
            // still usable for the steps that follow.
            using (var da = new SqlDataAdapter(cmd)) da.Fill(dt);

            var celdas = new List<CeldaCalor>(dt.Rows.Count);
            foreach (DataRow row in dt.Rows)
            {
                // Each SQL row is one cell: the store name, the row key, the row and zone labels,
                // the column key and the value. The column key is null for the extra whole-row
                // rows that the category query adds under Comensales and Cuentas. DBNull text
                // becomes empty and a DBNull value becomes 0.
                celdas.Add(new CeldaCalor(
                    Convert.ToString(row["Tienda"], CultureInfo.InvariantCulture) ?? "",
                    Convert.ToString(row["LlaveFila"], CultureInfo.InvariantCulture) ?? "",
                    Convert.ToString(row["Fila"], CultureInfo.InvariantCulture) ?? "",
                    Convert.ToString(row["Zona"], CultureInfo.InvariantCulture) ?? "",
                    row["IdColK"] == DBNull.Value
                        ? null
                        : Convert.ToInt32(row["IdColK"], CultureInfo.InvariantCulture),
                    Convert.ToString(row["Col"], CultureInfo.InvariantCulture) ?? "",
                    row["Valor"] == DBNull.Value ? 0m : Convert.ToDecimal(row["Valor"], CultureInfo.InvariantCulture)));
            }

            // Pivotear turns the long list of cells into the wide DataTable bound to the grid;
            // EjeDe tells it what the columns are and PorMesa whether the rows are tables or
            // zones.
            var anchas = IxriZo.Core.Restaurante.MapaCalorMesas.Pivotear(celdas, EjeDe(tipo), PorMesa(tipo));

            // Saved as the measure the shown map was built with; a later change of _cmbMedida
            // calls Vaciar instead of reformatting this result.
            _medidaConsultada = medida;
            // The old source is detached before its columns and rules are cleared, so nothing from
            // the previous report is carried into the new binding.
            _grid.DataSource = null;
            _view.FormatRules.Clear();
            _view.Columns.Clear();
            _yaConsulto = true;                 // si hay renglones, el aviso se aparta
            // Binding creates the grid columns from anchas; FormatearCalorSalon, PintarCalor and
            // the footer all look those columns up, so they must come after this line.
            _grid.DataSource = anchas;

            FormatearCalorSalon(tipo, anchas, hayTienda, medida);
            PintarCalor(anchas);
            PintarTotalCalorSalon(anchas, medida, hayApertura);
        }

        /// <summary>Aviso sencillo con el titulo de los reportes.</summary>
        private void XtraMessageBoxMostrar(string texto)
        {
            XtraMessageBox.Show(this, texto, "Reportes de restaurante", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        /// <summary>
        /// Formats the pivoted salon table. Every decimal column gets the measure's format;
        /// TotalFila also gets its caption and bold font and is pinned right, and the row labels
        /// are pinned left. The Tienda column shows only with a store column and more than one
        /// store in the result. Footers are set by AplicarPie, then widths are best-fitted over up
        /// to 300 rows and raised to at least 70 pixels.
        /// </summary>
        private void FormatearCalorSalon(int tipo, DataTable dt, bool hayTienda, MedidaCalor medida)
        {
            // Venta con importe; comensales y cuentas como enteros.
            var fmtCelda = medida == MedidaCalor.Venta ? FormatoImporte : "#,##0";

            foreach (GridColumn c in _view.Columns)
            {
                // Only decimal columns hold measures here; the label columns are text and keep the
                // default display.
                if (c.ColumnType != typeof(decimal)) continue;
                c.DisplayFormat.FormatType = DevExpress.Utils.FormatType.Numeric;
                c.DisplayFormat.FormatString = fmtCelda;

                if (c.FieldName == "TotalFila")
                {
                    c.Caption = MapaCalorMesas.TituloTotal(PorMesa(tipo), medida);
                    c.AppearanceCell.Font = Tipo.CuerpoFuerte;
                    c.AppearanceCell.Options.UseFont = true;
                    c.Fixed = FixedStyle.Right;
                }
            }

            // Las columnas de identificacion quedan fijas a la izquierda: al recorrer el mapa hacia
            // la derecha sigue claro que renglon se esta mirando.
            foreach (var id in PorMesa(tipo) ? new[] { "Mesa", "Zona" } : new[] { "Zona" })
            {
                var col = _view.Columns.ColumnByFieldName(id);
                if (col != null) col.Fixed = FixedStyle.Left;
            }

            var tienda = _view.Columns.ColumnByFieldName("Tienda");
            // TiendasDistintas returns 0 when there is no Tienda column, so the "more than one"
            // test also hides it in that case.
            if (tienda != null) tienda.Visible = hayTienda && TiendasDistintas(dt) > 1;

            // AplicarPie finds TotalFila in the view, so every visible decimal column of this map
            // gets a summed footer.
            AplicarPie();
            _view.OptionsView.BestFitMaxRowCount = 300;
            _view.BestFitColumns();
            foreach (GridColumn c in _view.Columns)
                if (c.Visible && c.Width < 70) c.Width = 70;
        }

        /// <summary>
        /// Writes the bottom label for the salon grid: the row count, the sum of TotalFila in the
        /// measure's format, and a note on whether hours and days came from the opening or from the
        /// close. Example: two rows with TotalFila 1500.50 and 820 under Venta read "2 registros ·
        /// TOTAL: $2,320.50"; under Cuentas, 14 and 9 read "2 registros · CUENTAS: 23".
        /// </summary>
        private void PintarTotalCalorSalon(DataTable dt, MedidaCalor medida, bool hayApertura)
        {
            decimal total = 0m;
            // The direct cast relies on Pivotear typing TotalFila as decimal, as
            // FormatearCalorSalon does when it matches decimal columns.
            foreach (DataRow row in dt.Rows)
                if (row["TotalFila"] != DBNull.Value) total += (decimal)row["TotalFila"];

            var monto = medida == MedidaCalor.Venta ? total.ToString(FormatoImporte, CultureInfo.InvariantCulture)
                                                    : total.ToString("#,##0", CultureInfo.InvariantCulture);
            var etiqueta = medida switch
            {
                MedidaCalor.Comensales => "COMENSALES",
                MedidaCalor.Cuentas => "CUENTAS",
                _ => "TOTAL",
            };

            // La nota del pie dice de donde salen la hora y el dia.
            _lblTotal.Text = $"{dt.Rows.Count.ToString("N0", CultureInfo.InvariantCulture)} registros · {etiqueta}: {monto}" +
                (hayApertura
                    ? " · la hora y el día son los de la APERTURA de la cuenta"
                    : " · la hora y el día son los del cobro (esta base no guarda la apertura)");
        }

        /// <summary>
        /// Builds the cell query for the salon maps: one row per store, row key, labels and column
        /// key, holding the chosen measure, from comandas with status 5 plus the where and viva
        /// fragments. The hour and day axes work on MaestroComandas alone, one comanda per cell.
        /// The category axis works on DetalleComandas lines inside a CTE named pc, joined to the
        /// article and, when the tuple brings one, to its catalog. That tuple is required only for
        /// the category axis, which throws ArgumentException without it.
        /// </summary>
        internal static string ArmarSqlCalorSalon(EjeCalor eje, bool porMesa,
                                                  MedidaCalor medida, bool hayTienda, bool zonasPorClave, string where, string viva,
                                                  (string Clave, string Join, string Etiqueta)? categoria, string momento)
        {
            // Without a store column every row gets store 0 and an empty name, so the row keys
            // still read "0|...".
            var tiendaId = hayTienda ? "mc.IdTienda" : "0";
            var tiendaNom = hayTienda
                ? "ISNULL(NULLIF(LTRIM(RTRIM(t.Nombre)), N''), N'Tienda ' + CAST(mc.IdTienda AS NVARCHAR(20)))"
                : "CAST(N'' AS NVARCHAR(100))";
            var joinTienda = hayTienda ? "\n    LEFT JOIN dbo.Tiendas t ON t.IdTienda = mc.IdTienda" : "";
            // zonasPorClave means zones are read through dbo.Zonas by IdZona; otherwise only the
            // text stored in Mesas.Zona is used.
            var joinZona = zonasPorClave ? "\n    LEFT JOIN dbo.Zonas z ON z.IdZona = ms.IdZona" : "";
            // IdZona > Nombre: con la clave la misma zona escrita distinto no hace dos renglones.
            var zonaTexto = zonasPorClave ? "COALESCE(z.Nombre, ms.Zona, N'')"
                                          : "ISNULL(ms.Zona, N'')";

            // La llave del renglon:
            //   por mesa -> id de mesa (sin mesa -> "-")
            //   por zona con zonas por clave -> IdZona, o el texto si no tiene
            //   por zona sin zonas por clave -> texto
            var llaveFila = "CAST(" + tiendaId + " AS NVARCHAR(20)) + N'|' + " +
                (porMesa ? "ISNULL(CAST(mc.IdMesa AS NVARCHAR(20)), N'-')"
                         : zonasPorClave
                             ? "CASE WHEN ms.IdMesa IS NULL THEN N'-' " +
                               "ELSE ISNULL(CAST(ms.IdZona AS NVARCHAR(20)), N'z:' + " + zonaTexto + ") END"
                             : "CASE WHEN ms.IdMesa IS NULL THEN N'-' " +
                               "ELSE N'z:' + " + zonaTexto + " END");
            // The visible row label: the table number, or for zone maps the zone text; comandas
            // without a table show "(sin mesa)". Example for store 3: table 17 gets the key
            // "3|17"; a zone with IdZona 2 gets "3|2"; a zone known only by text gets "3|z:" plus
            // that text, where the prefix keeps text keys apart from numeric ones; no table gives
            // "3|-".
            var numMesa = porMesa
                ? "ISNULL(CAST(ms.Numero AS NVARCHAR(20)), N'(sin mesa)')"
                : "CASE WHEN ms.IdMesa IS NULL THEN N'(sin mesa)' ELSE " + zonaTexto + " END";
            // A separate Zona column is filled only in table maps; zone maps leave it empty
            // because the zone is already the row label.
            var zonaNom = porMesa
                ? "CASE WHEN ms.IdMesa IS NULL THEN N'' ELSE " + zonaTexto + " END"
                : "CAST(N'' AS NVARCHAR(100))";

            // Hour and day maps count whole comandas: each comanda falls in exactly one cell and
            // adds its Total, its NumPersonas or 1, so no detail join is needed.
            if (eje != EjeCalor.Categoria)
            {
                var calExpr = eje == EjeCalor.Hora
                    ? MapaCalorMesas.HoraSql(momento)
                    : MapaCalorMesas.DiaSemanaSql(momento);
                // q has one row per comanda, so COUNT(*) in a cell is the number of accounts
                // closed in that cell.
                var valor = medida switch
                {
                    MedidaCalor.Comensales => "ISNULL(SUM(q.Personas), 0)",
                    MedidaCalor.Cuentas => "COUNT(*)",
                    _ => "ISNULL(SUM(q.Importe), 0)",
                };
                // Col is empty in these rows: a column is identified only by IdColK, the value of
                // the hour or weekday expression.
                return $@"
SELECT q.Tienda, q.LlaveFila, q.Fila, q.Zona, q.IdColK, CAST(N'' AS NVARCHAR(200)) AS Col,
       CAST({valor} AS DECIMAL(18, 2)) AS Valor
FROM (
    SELECT {tiendaNom} AS Tienda, {llaveFila} AS LlaveFila, {numMesa} AS Fila, {zonaNom} AS Zona,
           {calExpr} AS IdColK, mc.Total AS Importe, mc.NumPersonas AS Personas
    FROM   dbo.MaestroComandas mc
    LEFT JOIN dbo.Mesas ms ON ms.IdMesa = mc.IdMesa{joinZona}{joinTienda}
    WHERE  mc.Status = 5{where}{viva}
) q
GROUP BY q.Tienda, q.LlaveFila, q.Fila, q.Zona, q.IdColK";
            }

            // The tuple's key becomes the column key (a NULL key becomes 0), its join is appended
            // after Articulos, and its label becomes Col.
            var (idCategoria, joinCategoria, expresionDeCategoria) = categoria
                ?? throw new ArgumentException("El mapa por categoría necesita la categoría.", nameof(categoria));

            // pc has one row per detail line that is not cancelled (dc.Status <> 5) of a closed
            // comanda, with the comanda id and its NumPersonas repeated on every line; that
            // repetition is why Comensales and Cuentas must deduplicate below.
            var nvp = $@"
WITH pc AS (
    SELECT {tiendaNom} AS Tienda, {llaveFila} AS LlaveFila, {numMesa} AS Fila, {zonaNom} AS Zona,
           ISNULL({idCategoria}, 0) AS IdColK, {expresionDeCategoria} AS Col,
           mc.IdComanda AS IdComandaK, mc.NumPersonas AS Personas, dc.Total AS Imp
    FROM   dbo.DetalleComandas dc
    INNER JOIN dbo.MaestroComandas mc ON mc.IdComanda = dc.IdComanda
    INNER JOIN dbo.Articulos a ON a.IdArticulo = dc.IdArticulo{joinCategoria}
    LEFT JOIN dbo.Mesas ms ON ms.IdMesa = mc.IdMesa{joinZona}{joinTienda}
    WHERE  mc.Status = 5 AND dc.Status <> 5{where}{viva}
)";

            // Comensales: DISTINCT over comanda and persons counts each comanda's diners once per
            // category, not once per line. A comanda of 4 diners with three lines in one category
            // and one in another adds 4 to each of those two cells. The UNION ALL adds a row with
            // NULL IdColK and empty Col counting the comanda once for the whole row, since adding
            // the cells would give 8. Cuentas does the same with COUNT(DISTINCT). Venta sums line
            // totals, which never overlap, so it needs no extra row.
            return (medida) switch
            {
                MedidaCalor.Comensales => nvp + $@"
SELECT Tienda, LlaveFila, Fila, Zona, IdColK, MAX(Col) AS Col, CAST(ISNULL(SUM(Personas), 0) AS DECIMAL(18, 2)) AS Valor
FROM (SELECT DISTINCT Tienda, LlaveFila, Fila, Zona, IdColK, Col, IdComandaK, Personas FROM pc) d
GROUP BY Tienda, LlaveFila, Fila, Zona, IdColK
UNION ALL
SELECT Tienda, LlaveFila, Fila, Zona, CAST(NULL AS INT), CAST(N'' AS NVARCHAR(200)), CAST(ISNULL(SUM(Personas), 0) AS DECIMAL(18, 2))
FROM (SELECT DISTINCT Tienda, LlaveFila, Fila, Zona, IdComandaK, Personas FROM pc) d
GROUP BY Tienda, LlaveFila, Fila, Zona",

                MedidaCalor.Cuentas => nvp + $@"
SELECT Tienda, LlaveFila, Fila, Zona, IdColK, MAX(Col) AS Col, CAST(COUNT(DISTINCT IdComandaK) AS DECIMAL(18, 2)) AS Valor
FROM pc GROUP BY Tienda, LlaveFila, Fila, Zona, IdColK
UNION ALL
SELECT Tienda, LlaveFila, Fila, Zona, CAST(NULL AS INT), CAST(N'' AS NVARCHAR(200)), CAST(COUNT(DISTINCT IdComandaK) AS DECIMAL(18, 2))
FROM pc GROUP BY Tienda, LlaveFila, Fila, Zona",

                _ => nvp + $@"
SELECT Tienda, LlaveFila, Fila, Zona, IdColK, MAX(Col) AS Col, CAST(ISNULL(SUM(Imp), 0) AS DECIMAL(18, 2)) AS Valor
FROM pc GROUP BY Tienda, LlaveFila, Fila, Zona, IdColK",
            };
        }

        /// <summary>
        /// Builds the per-table totals for the plan: one row per store and table with sale, diners
        /// and account count side by side, from closed comandas that have a table, filtered by the
        /// where and viva fragments. Without a store column the store id is 0 and the name empty,
        /// as in the other builders.
        /// </summary>
        internal static string ArmarSqlCalorPlano(bool hayTienda, string where, string viva)
        {
            var tiendaId = hayTienda ? "mc.IdTienda" : "0";
            var tiendaNom = hayTienda
                ? "ISNULL(NULLIF(LTRIM(RTRIM(t.Nombre)), N''), N'Tienda ' + CAST(mc.IdTienda AS NVARCHAR(20)))"
                : "CAST(N'' AS NVARCHAR(100))";
            var joinTienda = hayTienda ? "\n    LEFT JOIN dbo.Tiendas t ON t.IdTienda = mc.IdTienda" : "";

            return $@"
SELECT q.IdTiendaK AS IdTienda, q.Tienda, q.IdMesaK AS IdMesa,
       CAST(ISNULL(SUM(q.Importe), 0) AS DECIMAL(18, 2))  AS Venta,
       CAST(ISNULL(SUM(q.Personas), 0) AS DECIMAL(18, 2)) AS Comensales,
       CAST(COUNT(*) AS DECIMAL(18, 2))                   AS Cuentas
FROM (
    SELECT {tiendaId} AS IdTiendaK, {tiendaNom} AS Tienda, mc.IdMesa AS IdMesaK, mc.Total AS Importe, mc.NumPersonas AS Personas
    FROM   dbo.MaestroComandas mc{joinTienda}
    WHERE  mc.Status = 5 AND mc.IdMesa IS NOT NULL{where}{viva}
) q
GROUP BY q.IdTiendaK, q.Tienda, q.IdMesaK";
        }

        /// <summary>
        /// Las mesas del plano de salon: las activas de las tiendas consultadas y, ademas, toda mesa
        /// que tuvo venta en el rango aunque quede fuera de ese filtro.
        /// </summary>
        internal static string ArmarSqlMesasPlano(System.Func<string, bool> mesasTiene, bool zonasPorClave,
                                                  IReadOnlyCollection<int> tiendas,
                                                  IReadOnlyCollection<int> mesasConVenta,
                                                  bool filtrarPorTienda = true)
        {
            // Col gives ISNULL(ms.column, default) when Mesas has that column and just the default
            // otherwise, so a base without layout columns still lists every table at position 0,0
            // with size 0 and shape 1.
            string Col(string l, string defecto) =>
                mesasTiene(l) ? $"ISNULL(ms.{l}, {defecto})" : defecto;

            var hayTiendaMesa = mesasTiene("IdTienda");
            // The store filter applies only when Mesas has IdTienda and the caller asks for it;
            // ConsultarPlano passes hayTienda, so without a store column in the comandas every
            // active table is listed.
            var filtraTienda = hayTiendaMesa & filtrarPorTienda;
            var hayActiva = mesasTiene("Activa");
            var joinZonaMesa = zonasPorClave ? "\n    LEFT JOIN dbo.Zonas z ON z.IdZona = ms.IdZona" : "";
            var zonaTxt = zonasPorClave ? "COALESCE(z.Nombre, ms.Zona, N'')" : "ISNULL(ms.Zona, N'')";
            var llaveZona = zonasPorClave ? "ISNULL(CAST(ms.IdZona AS NVARCHAR(20)), N'z:' + " + zonaTxt + ")"
                                          : "N'z:' + " + zonaTxt;

            // Listas de enteros en linea.
            var listaTiendas = tiendas.Count == 0 ? "-1"
                : string.Join(",", tiendas);
            // The ids come from int collections and are written into the text directly; an empty
            // collection is written as -1 so that "IN (...)" is still valid SQL.
            var listaMesas = mesasConVenta.Count == 0 ? "-1"
                : string.Join(",", mesasConVenta);

            // Example with Activa present, stores {1,2} and sold tables {5,9}: WHERE
            // (ISNULL(ms.Activa, 1) = 1 AND ms.IdTienda IN (1,2)) OR ms.IdMesa IN (5,9). A sold
            // table that is now inactive or in another store still appears, so no sale is left off
            // the plan, and a table with a null Activa counts as active.
            var cond = (hayActiva ? "ISNULL(ms.Activa, 1) = 1" : "1 = 1") +
                (filtraTienda ? " AND ms.IdTienda IN (" + listaTiendas + ")" : "");

            return $@"
SELECT ms.IdMesa, {(hayTiendaMesa ? "ISNULL(ms.IdTienda, 0)" : "0")} AS IdTienda,
       ISNULL(CAST(ms.Numero AS NVARCHAR(20)), N'') AS Mesa, {zonaTxt} AS Zona, {llaveZona} AS LlaveZona,
       {Col("PosX", "0")} AS PosX, {Col("PosY", "0")} AS PosY, {Col("Ancho", "0")} AS Ancho, {Col("Alto", "0")} AS Alto,
       {Col("Forma", "1")} AS Forma
FROM   dbo.Mesas ms{joinZonaMesa}
WHERE  ({cond}) OR ms.IdMesa IN ({listaMesas})";
        }

        /// <summary>
        /// El plano: cada mesa del salon en su lugar, en su zona, pintada por la medida elegida. El
        /// grid muestra la lista de mesas y el plano se abre en su propia ventana.
        /// </summary>
        private void ConsultarPlano(Microsoft.Data.SqlClient.SqlConnection cnn, Microsoft.Data.SqlClient.SqlCommand cmd,
                                    string where, bool hayTienda, bool zonasPorClave, string viva, MedidaCalor medida)
        {
            // First the sold tables with their three measures; below, the layout of those tables
            // plus the other active ones, matched by IdMesa.
            cmd.CommandText = ArmarSqlCalorPlano(hayTienda, where, viva);

            var dt = new DataTable();
            using (var da = new SqlDataAdapter(cmd)) da.Fill(dt);

            // Venta, comensales y cuentas de cada mesa, cada uno por su lado.
            var ventas = new Dictionary<int, (int IdTienda, string Tienda, decimal Venta, decimal Comensales, decimal Cuentas)>();
            // Maps each store id seen in the sales to its display name: its keys become the store
            // filter of the layout query and its names label tables that sold nothing.
            var tiendasDeLaMancha = new Dictionary<int, string>();
            foreach (DataRow row in dt.Rows)
            {
                var idMesa = Convert.ToInt32(row["IdMesa"], CultureInfo.InvariantCulture);
                var idTienda = Convert.ToInt32(row["IdTienda"], CultureInfo.InvariantCulture);
                var tienda = Convert.ToString(row["Tienda"], CultureInfo.InvariantCulture) ?? "";
                tiendasDeLaMancha[idTienda] = tienda;
                ventas[idMesa] = (idTienda, tienda,
                    Convert.ToDecimal(row["Venta"], CultureInfo.InvariantCulture),
                    Convert.ToDecimal(row["Comensales"], CultureInfo.InvariantCulture),
                    Convert.ToDecimal(row["Cuentas"], CultureInfo.InvariantCulture));
            }

            // The previous result is cleared before the empty check so an empty answer never
            // leaves an old grid on screen; _yaConsulto makes the empty grid show the "no
            // comandas" text instead of Aviso.
            _grid.DataSource = null;
            _view.FormatRules.Clear();
            _view.Columns.Clear();
            _yaConsulto = true;

            // With no sold tables the plan window is neither opened nor reloaded; a plan that is
            // already open keeps what it showed.
            if (ventas.Count == 0)
            {
                _lblTotal.Text = "No hay cuentas cobradas en mesa con esos filtros: no hay nada que pintar.";
                return;
            }

            var mesas = new List<MesaPlano>();
            // The layout query runs on the same open connection after the adapter's reader has
            // closed; the delegate calls ColExiste once per optional Mesas column.
            using (var q = new SqlCommand(
                ArmarSqlMesasPlano(c => ReporteFiltros.ColExiste(cnn, "Mesas", c), zonasPorClave,
                    tiendasDeLaMancha.Keys.ToList(), ventas.Keys.ToList(), hayTienda), cnn))
            using (var r = q.ExecuteReader())
                while (r.Read())
                {
                    var id = Convert.ToInt32(r["IdMesa"], CultureInfo.InvariantCulture);
                    var tid = Convert.ToInt32(r["IdTienda"], CultureInfo.InvariantCulture);
                    // A table that sold nothing is not in ventas, so TryGetValue leaves v at its
                    // default: a null Tienda and zero for all three measures. The store name then
                    // comes from tiendasDeLaMancha by the table's IdTienda, or stays empty.
                    ventas.TryGetValue(id, out var v);
                    var mesa = new IxriZo.Core.Restaurante.MesaCalor(v.Tienda ?? (tiendasDeLaMancha.TryGetValue(tid, out var vt) ? vt : ""),
                        Convert.ToString(r["LlaveZona"], CultureInfo.InvariantCulture) ?? "",
                        Convert.ToString(r["Zona"], CultureInfo.InvariantCulture) ?? "",
                        id, Convert.ToString(r["Mesa"], CultureInfo.InvariantCulture) ?? "",
                        Convert.ToInt32(r["PosX"], CultureInfo.InvariantCulture), Convert.ToInt32(r["PosY"], CultureInfo.InvariantCulture), Convert.ToInt32(r["Ancho"], CultureInfo.InvariantCulture), Convert.ToInt32(r["Alto"], CultureInfo.InvariantCulture),
                        Convert.ToInt32(r["Forma"], CultureInfo.InvariantCulture), 0m);
                    // MesaPlano keeps all three measures of a table; De(medida) is used below to
                    // sort and total by the chosen one.
                    mesas.Add(new MesaPlano(mesa, v.Venta, v.Comensales, v.Cuentas));
                }

            // La lista del grid lleva las tres medidas, ordenada por la elegida.
            var tiendaCombo = new DataTable();
            // The grid list is a new table with fixed columns: Total holds the sale and Comandas
            // the account count, and all three measure columns are in SeSuman, so AplicarPie sums
            // them.
            tiendaCombo.Columns.Add("Tienda", typeof(string));
            tiendaCombo.Columns.Add("Zona", typeof(string));
            tiendaCombo.Columns.Add("Mesa", typeof(string));
            tiendaCombo.Columns.Add("Total", typeof(decimal));
            tiendaCombo.Columns.Add("Comensales", typeof(decimal));
            tiendaCombo.Columns.Add("Comandas", typeof(decimal));
            // Highest first by the chosen measure; tables without sales end up at the bottom with
            // zeros.
            foreach (var m in mesas.OrderByDescending(x => x.De(medida)))
                tiendaCombo.Rows.Add(m.Mesa.Tienda, m.Mesa.Zona, m.Mesa.Mesa, m.Venta, m.Comensales, m.Cuentas);

            _medidaConsultada = medida;
            _grid.DataSource = tiendaCombo;
            foreach (GridColumn c in _view.Columns)
            {
                if (c.ColumnType != typeof(decimal)) continue;
                c.DisplayFormat.FormatType = DevExpress.Utils.FormatType.Numeric;
                c.DisplayFormat.FormatString = c.FieldName == "Total" ? FormatoImporte : "#,##0";
                // Captioned "Cuentas" to match the name of that measure in _cmbMedida.
                if (c.FieldName == "Comandas") c.Caption = "Cuentas";
            }
            var tco = _view.Columns.ColumnByFieldName("Tienda");
            if (tco != null) tco.Visible = hayTienda && TiendasDistintas(tiendaCombo) > 1;
            AplicarPie();
            _view.BestFitColumns();

            // Example under Comensales: tables with 12, 8 and 0 diners read "3 mesas · COMENSALES:
            // 20 · el plano se abre en su propia ventana".
            decimal todoElCalor = mesas.Sum(m => m.De(medida));
            _lblTotal.Text = mesas.Count.ToString("N0", CultureInfo.InvariantCulture) + " mesas · " +
                (medida == MedidaCalor.Venta ? "TOTAL: " + todoElCalor.ToString(FormatoImporte, CultureInfo.InvariantCulture) :
                 (medida == MedidaCalor.Comensales ? "COMENSALES: " : "CUENTAS: ") + todoElCalor.ToString("#,##0", CultureInfo.InvariantCulture))
                + " · el plano se abre en su propia ventana";

            var rango = $"Del {_filtros.FechaDesde:dd/MM/yyyy} al {_filtros.FechaHasta:dd/MM/yyyy}.";
            // Una sola ventana de plano: si ya esta abierta, se recarga.
            if (_plano == null || _plano.IsDisposed)
            {
                // Show(this) makes the plan a window owned by this form, so it stays above it and
                // closes with it, while the report form stays usable.
                _plano = new FrmMapaCalorPlano();
                _plano.Cargar(mesas, medida, rango);
                _plano.Show(this);
            }
            else
            {
                _plano.Cargar(mesas, medida, rango);
                _plano.Activate();
            }
        }

        // ============================================================
        //  EL CALOR: el cruce de meseros contra los articulos y
        //  contra categoria/familia/subfamilia.
        // ============================================================
        private static bool EsCalor(int tipo) => tipo >= TipoCalorCategoria && tipo <= TipoCalorArticulo;
        /// <summary>
        /// Types 16 to 22 are the salon maps, plan included, handled by ConsultarCalorSalon;
        /// EsCalor covers only the mesero-by-group matrices 11 to 14, built by ArmarSql and
        /// MapaDeCalor.
        /// </summary>
        private static bool EsCalorSalon(int tipo) => tipo >= TipoCalorZonaHora && tipo <= TipoCalorPlano;
        private static bool EsCalorSalonEnRejilla(int tipo) => tipo >= TipoCalorZonaHora && tipo <= TipoCalorMesaCategoria;

        /// <summary>
        /// The table variants are the odd types 17, 19 and 21; the other salon maps have zones as
        /// rows.
        /// </summary>
        private static bool PorMesa(int tipo) => tipo is TipoCalorMesaHora or TipoCalorMesaDia or TipoCalorMesaCategoria;

        /// <summary>
        /// Anything that is not an hour or day map counts as category, so callers must send the
        /// plan and the non-salon types elsewhere before using this.
        /// </summary>
        private static EjeCalor EjeDe(int tipo) => tipo switch
        {
            TipoCalorZonaHora or TipoCalorMesaHora                    => EjeCalor.Hora,
            TipoCalorZonaDia or TipoCalorMesaDia                      => EjeCalor.DiaSemana,
            _ => EjeCalor.Categoria,
        };

        /// <summary>
        /// Lo que agrupa el desglose: la columna del articulo, su catalogo, la etiqueta y el texto
        /// para los articulos sin dato.
        /// </summary>
        private static (string Id, string Tabla, string Etiqueta, string SinDatos)? AgrupadorDe(int tipo) => tipo switch
        {
            TipoCategoria or TipoCalorCategoria       => ("IdCategoria", "Categorias", "Categoría", "(sin categoría)"),
            TipoFamilia or TipoCalorFamilia           => ("IdFamilia", "Familias", "Familia", "(sin familia)"),
            TipoSubfamilia or TipoCalorSubfamilia     => ("IdSubfamilia", "Subfamilias", "Subfamilia", "(sin subfamilia)"),
            _                                         => null,
        };

        /// <summary>
        /// The designer layout comes first because ConfigurarUi styles and hooks those controls; no
        /// data is read until Load.
        /// </summary>
        public ReportesRestauranteFrm()
        {
            InitializeComponent();
            ConfigurarUi();
        }

        /// <summary>
        /// Mounts the filter bar, hooks its Consultar and Limpiado events, styles the buttons and
        /// labels, and sets the question for the initial type. BringToFront on the grid after
        /// mounting the bar keeps the Fill-docked grid laid out last, so it takes only the space
        /// the docked panels leave.
        /// </summary>
        private void ConfigurarUi()
        {
            ConsultaVistasLayoutHelper.Attach(this);

            _filtros = FiltroMovimientosBar.Montar(this);
            _grid.BringToFront();

            // Only the store filter is offered; Load hides it as well when the comandas have no
            // store column.
            _filtros.MostrarFiltros(tienda: true, almacen: false, caja: false,
                                    cajero: false, vendedor: false);
            _filtros.Consultar += () => Consultar();
            _filtros.Limpiado += FiltrosLimpiados;

            Diseno.Boton(btnExportar, EstiloBoton.Neutro);
            Diseno.Boton(btnImprimirMesero, EstiloBoton.Neutro);
            Diseno.Rotulo(_lblTotal, Tipo.Cifra, Paleta.Texto);
            Diseno.Rotulo(lblPregunta, Tipo.Cuerpo, Paleta.TextoSecundario);
            PintarPregunta();
        }

        private static readonly string[] Preguntas =
        {
            "Cuánto vendió cada mesero y su ticket por comensal.",
            "Cuánto dejó cada mesa y su ticket promedio.",
            "Cuánto vendió cada zona del salón.",
            "Qué se vendió, artículo por artículo.",
            "Cuánto tarda la cocina en tener listo cada platillo.",
            "Cuánto entró por cada plataforma y su comisión estimada.",
            "Qué se vendió, agrupado por categoría.",
            "Qué se vendió, agrupado por familia.",
            "Qué se vendió, agrupado por subfamilia.",
            "Día por día: cuentas, mesas, comensales y ticket.",
            "Cuántos comensales recibió cada mesa y cuánto dejaron.",
            "Qué categoría vende más cada mesero.",
            "Qué familia vende más cada mesero.",
            "Qué subfamilia vende más cada mesero.",
            "Qué artículos vende más cada mesero.",
            "Qué vendió cada mesero, artículo por artículo.",
            "A qué hora rinde cada zona del salón.",
            "A qué hora rinde cada mesa.",
            "Qué día de la semana rinde cada zona.",
            "Qué día de la semana rinde cada mesa.",
            "Qué categoría se vende en cada zona.",
            "Qué categoría se vende en cada mesa.",
            "El salón pintado: qué mesas rinden más.",
        };

        /// <summary>
        /// Shows the question the chosen report answers and enables only the controls that belong
        /// to it. With no selection index 0 is used, and an index past Preguntas gives an empty
        /// label instead of an exception.
        /// </summary>
        private void PintarPregunta()
        {
            var tipo = _cmbTipo.SelectedIndex < 0 ? 0 : _cmbTipo.SelectedIndex;
            lblPregunta.Text = tipo < Preguntas.Length ? Preguntas[tipo] : "";

            // El desglose y el boton de impresion del mesero solo aplican a las ventas por mesero; la
            // medida solo a los mapas del salon (plano incluido).
            var reportesDeMesero = tipo == TipoMesero;
            chkPorCategoria.Enabled = chkPorArticulo.Enabled = btnImprimirMesero.Enabled = reportesDeMesero;
            lblMedida.Visible = _cmbMedida.Visible = EsCalorSalon(tipo);
        }

        /// <summary>
        /// The map on screen was built for the measure of the last query (_medidaConsultada), so a
        /// new measure empties the grid until the user queries again.
        /// </summary>
        private void CmbMedida_SelectedIndexChanged(object sender, EventArgs e)
        {
            Vaciar();
        }

        // ============================================================
        //  Impresión del reporte del mesero.
        // ============================================================

        private void BtnImprimirMesero_Click(object sender, EventArgs e)
        {
            var tipo = _cmbTipo.SelectedIndex < 0 ? 0 : _cmbTipo.SelectedIndex;
            // Printing needs a mesero result on screen: the type still on Ventas por mesero, a
            // saved date window, at least one row and the IdMesero column. Changing the type
            // empties the grid through Vaciar, so rows from another report never reach the
            // printer.
            if (tipo != TipoMesero || _ventanaConsultada == null || _view.DataRowCount == 0
                || _view.Columns.ColumnByFieldName("IdMesero") == null)
            {
                XtraMessageBox.Show(this,
                    "Primero consulte «Ventas por mesero» y elija el mesero (o varios) en la lista.",
                    "Reporte del mesero", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            // Negative handles are not data rows and are skipped; with nothing selected, the
            // focused row is printed.
            var filas = new List<int>();
            foreach (var h in _view.GetSelectedRows()) if (h >= 0) filas.Add(h);
            if (filas.Count == 0 && _view.FocusedRowHandle >= 0) filas.Add(_view.FocusedRowHandle);

            // Los meseros elegidos, cada uno con su tienda, tal como estan en la consulta en pantalla.
            var meseros = new List<(int IdMesero, int IdTienda)>();
            foreach (var h in filas)
            {
                var idM = _view.GetRowCellValue(h, "IdMesero");
                var idT = _view.GetRowCellValue(h, "IdTienda");
                if (idM == null || idM == DBNull.Value) continue;

                var par = (Convert.ToInt32(idM, CultureInfo.InvariantCulture),
                           idT == null || idT == DBNull.Value ? 0 : Convert.ToInt32(idT, CultureInfo.InvariantCulture));
                // A mesero is identified together with its store, so the same IdMesero selected
                // under two stores prints twice, while a repeated pair is kept once. A missing
                // IdTienda becomes 0, the store id the SQL uses when there is no store column.
                if (!meseros.Contains(par)) meseros.Add(par);
            }
            // Rows without an IdMesero leave nothing to print; it returns without a message.
            if (meseros.Count == 0) return;

            var ventana = _ventanaConsultada;
            try
            {
                Cursor = Cursors.WaitCursor;

                // Imprimir reports an expected failure through its false result and message, shown
                // as a warning. Exceptions go to the catch, which logs them and shows an error, so
                // neither closes the window, and finally restores the cursor in every case.
                if (!ReporteMeseroPrintService.Imprimir(this, meseros, ventana,
                        chkPorCategoria.Checked, chkPorArticulo.Checked, out var mensaje))
                    XtraMessageBox.Show(this,
                        "No se imprimió el reporte:" + Environment.NewLine + Environment.NewLine + mensaje,
                        "Reporte del mesero", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
            catch (Exception ex)
            {
                // Una impresion rota no se lleva la ventana.
                ErroresUi.Registrar("ReportesRestauranteFrm.ImprimirMesero", ex);
                XtraMessageBox.Show(this, "No se pudo imprimir el reporte del mesero: " + ex.Message,
                    "Reporte del mesero", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally
            {
                Cursor = Cursors.Default;
            }
        }

        /// <summary>
        /// Loads the bar's lists, fixes the store to the one allowed for this till, then probes the
        /// schema once. If the probe throws, it is only logged at debug level and the window opens
        /// with the store filter still offered; the bottom label starts with Aviso.
        /// </summary>
        private void ReportesRestauranteFrm_Load(object sender, EventArgs e)
        {
            _filtros.Cargar();
            _filtros.FijarTiendaDeLaCaja(TiendaRestauranteUi.Alcance());

            // El esquema se lee al abrir la ventana: sin tienda en las comandas se retiran los filtros.
            try
            {
                using var cnn = SqlConnectionFactory.OpenNew("ReportesRestauranteFrm_Load");
                if (!ReporteFiltros.ColExiste(cnn, "MaestroComandas", "IdTienda"))
                {
                    _filtros.MostrarFiltros(tienda: false, almacen: false, caja: false,
                                            cajero: false, vendedor: false);
                }
            }
            catch (Exception ex)
            {
                AppLogger.Debug("[ReportesRestauranteFrm] esquema al abrir: " + ex.Message);
            }

            _lblTotal.Text = Aviso;
        }

        // F5 lanza la consulta, igual que el boton.
        private void ReportesRestauranteFrm_KeyDown(object sender, KeyEventArgs e)
        {
            // Other keys pass through untouched; KeyPreview, set in InitializeComponent, lets the
            // form see F5 before the focused control does.
            if (e.KeyCode != Keys.F5) return;
            e.Handled = true;
            _filtros.LanzarConsulta();
        }

        /// <summary>
        /// A new type means the old columns no longer apply, so the question is updated and the
        /// grid emptied.
        /// </summary>
        private void CmbTipo_SelectedIndexChanged(object sender, EventArgs e)
        {
            PintarPregunta();
            Vaciar();
        }

        /// <summary>
        /// Limpiar devuelve la ventana al estado inicial: sin resultado.
        /// </summary>
        private void FiltrosLimpiados()
        {
            Vaciar();
        }

        /// <summary>
        /// Returns the window to its state before any query: no data, columns, rules or print
        /// window, and the Aviso text. It runs on a change of type or measure, on clearing the
        /// filters and before the schema messages. _propinaNoLeida is left as is; the next mesero
        /// query resets it.
        /// </summary>
        private void Vaciar()
        {
            _ventanaConsultada = null;
            _grid.DataSource = null;
            _view.FormatRules.Clear();
            _view.Columns.Clear();
            _yaConsulto = false;
            _lblTotal.Text = Aviso;
        }

        // ============================================================
        //  CONSULTA
        // ============================================================
        private void Consultar()
        {
            // Runs the selected report, with no selection counting as the first one. It probes the
            // optional columns, stops with a message when the report needs one the base lacks,
            // builds the WHERE from the bar, then sends the salon maps to ConsultarCalorSalon or
            // builds the SQL with ArmarSql. After filling, it adds commission or tip columns,
            // pivots the mesero heat maps and rebinds the grid. An exception is logged and shown;
            // the previous result stays only when the failure comes before the grid is cleared.
            var tipo = _cmbTipo.SelectedIndex < 0 ? 0 : _cmbTipo.SelectedIndex;

            try
            {
                Cursor = Cursors.WaitCursor;

                // One connection serves every step, including the separate tip query and, for the
                // plan, the layout query; it is disposed when Consultar ends.
                using var cnn = SqlConnectionFactory.OpenNew("Consultar");

                // Las columnas opcionales del esquema: sin tienda, sin zonas, sin plataformas, etc.
                var hayTienda = ReporteFiltros.ColExiste(cnn, "MaestroComandas", "IdTienda");
                // Passed on as zonasPorClave: whether zones are read through dbo.Zonas by IdZona.
                var hayZonas  = MesasTiendaService.ColumnasDisponibles(cnn);
                var hayPlat   = ReporteFiltros.ColExiste(cnn, "MaestroComandas", "IdPlataformaDelivery") &&
                                ReporteFiltros.ColExiste(cnn, "PlataformasDelivery", "IdPlataforma");
                var hayTipoServicio = ReporteFiltros.ColExiste(cnn, "MaestroComandas", "TipoServicio");
                // Both flags shape CondicionVentaViva: whether a sale can be found through
                // Ventas.IdComanda, and whether cancelled sales can be excluded.
                var ligaPorComanda = ReporteFiltros.ColExiste(cnn, "Ventas", "IdComanda");
                var hayCancelada = ReporteFiltros.ColExiste(cnn, "Ventas", "Cancelada");

                if (tipo == TipoPlataforma && !hayPlat)
                {
                    Vaciar();
                    XtraMessageBox.Show(this,
                        "Esta base todavía no tiene las plataformas de delivery (Rappi, DiDi Food, Uber Eats): " +
                        "falta aplicar la actualización de IxriZo (Administración → Verificar/Reparar tablas).",
                        "Ventas por plataforma", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }

                // El desglose por categoria, familia y subfamilia es el mismo: solo cambian la columna
                // del articulo y el catalogo.
                (string Clave, string Join, string Etiqueta)? desglose = null;
                // g holds the article column, catalog table, label and empty-value text from
                // AgregarDe's table of grouped reports: types 6 to 8 and the mesero maps 11 to 13.
                if (AgrupadorDe(tipo) is { } g)
                {
                    if (!ReporteFiltros.ColExiste(cnn, "Articulos", g.Id))
                    {
                        Vaciar();
                        XtraMessageBox.Show(this,
                            $"En esta base los artículos no tienen {g.Etiqueta.ToLowerInvariant()}: no hay " +
                            "con qué desglosar.",
                            "Reportes de restaurante", MessageBoxButtons.OK, MessageBoxIcon.Information);
                        return;
                    }

                    // Sin catalogo con Nombre se rotula con la clave.
                    var hayCatalogo = ReporteFiltros.ColExiste(cnn, g.Tabla, g.Id) && ReporteFiltros.ColExiste(cnn, g.Tabla, "Nombre");
                    desglose = ExpresionAgrupador(g.Id, g.Tabla, g.Etiqueta, g.SinDatos, hayCatalogo);
                }
                else if (tipo == TipoCalorArticulo)
                {
                    // The article map groups by article id with no catalog join; an article with a
                    // blank name shows as "Artículo" plus its id.
                    desglose = ("dc.IdArticulo", "", "ISNULL(NULLIF(LTRIM(RTRIM(a.Nombre)), N''), " +
                                "N'Artículo ' + CAST(dc.IdArticulo AS NVARCHAR(20)))");
                }

                using var cmd = new SqlCommand { Connection = cnn };
                // The kitchen-time report filters dates by when the dish was ready, every other
                // report by the comanda's close; the store column is passed only when the comandas
                // have one.
                var where = _filtros.ConstruirWhere(cmd,
                    tipo == TipoTiempos ? "dc.FechaListo" : "mc.FechaCierre",
                    hayTienda ? "mc.IdTienda" : null, null, null, null, null, null, false);

                // The salon maps get the live-sale condition here because they do not go through
                // ArmarSql, which builds its own.
                if (EsCalorSalon(tipo))
                {
                    ConsultarCalorSalon(cnn, cmd, tipo, where, hayTienda, hayZonas,
                        CondicionVentaViva(ligaPorComanda, hayCancelada));
                    return;
                }

                cmd.CommandText = ArmarSql(tipo, hayTienda, hayZonas, where, hayTipoServicio, desglose,
                                           ligaPorComanda, hayCancelada, PiezasVendidasSql.UsarVista(cnn));

                var dt = new DataTable();
                using (var da = new SqlDataAdapter(cmd)) da.Fill(dt);

                if (tipo == TipoPlataforma)
                {
                    // The commission columns are added or removed before binding, so
                    // FormatearColumnas sees the final set.
                    AgregarComisionEstimada(dt);
                }

                // La propina es una consulta aparte: si falla, el reporte sale sin propina y lo dice.
                _propinaNoLeida = false;
                if (tipo == TipoMesero) AgregarPropinas(cnn, dt, hayTienda);
                // One day is added to the bar's Hasta date for the print window; the window is
                // kept only for the mesero report.
                _ventanaConsultada = tipo == TipoMesero
                    ? new VentanaReporteMesero(_filtros.FechaDesde, _filtros.FechaHasta.AddDays(1), false)
                    : null;

                // Mapa de calor: la tabla larga se vuelve una matriz ancha, un renglon por mesero.
                if (EsCalor(tipo))
                {
                    // The label for unnamed group columns: Categoría, Familia or Subfamilia from
                    // AgrupadorDe, or "Artículo" for the article map.
                    var nombre = AgrupadorDe(tipo)?.Etiqueta ?? "Artículo";
                    dt = MapaDeCalor(dt, nombre);
                }

                // El reporte reemplaza por completo al anterior; nunca se empalman columnas.
                _grid.DataSource = null;
                _view.FormatRules.Clear();
                _view.Columns.Clear();

                _yaConsulto = true;              // si hay renglones, el aviso se aparta
                _grid.DataSource = dt;

                // FormatearColumnas hides the id columns before it calls AplicarPie, because
                // AplicarPie gives no footer to hidden columns; PintarCalor then finds the grid
                // columns by name.
                FormatearColumnas(tipo, dt, hayTienda);
                if (EsCalor(tipo)) PintarCalor(dt);
                PintarTotal(tipo, dt);
            }
            catch (Exception ex)
            {
                // Una consulta que no anda no tira la pantalla.
                ErroresUi.Registrar("ReportesRestauranteFrm.Consultar", ex);
                XtraMessageBox.Show(this, "No se pudo consultar: " + ex.Message, "Reportes de restaurante",
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally
            {
                Cursor = Cursors.Default;
            }
        }

        /// <summary>
        /// El SQL de cada reporte en un punto, para poder probarlo sin una base ni un grid.
        /// Todos salen de la comanda cerrada (status 5); los desgloses por renglon excluyen las lineas
        /// dadas de baja (dc.Status = 5).
        /// </summary>
        internal static string ArmarSql(int tipo, bool hayTienda, bool zonasPorClave, string where, bool hayTipoServicio = false,
                                        (string Clave, string Join, string Etiqueta)? agrupador = default,
                                        bool ligaPorComanda = false, bool hayCancelada = true, bool conVistaPiezas = false)
        {
            // viva is appended to every report except kitchen times, which take any line with a
            // measured time (dc.MinutosCocina not null) without requiring status 5 or a live sale.
            var viva = CondicionVentaViva(ligaPorComanda, hayCancelada);
            var tiendaId   = hayTienda ? "mc.IdTienda" : "0";
            var tiendaNom  = hayTienda
                ? "ISNULL(NULLIF(LTRIM(RTRIM(t.Nombre)), N''), N'Tienda ' + CAST(mc.IdTienda AS NVARCHAR(20)))"
                : "CAST(N'' AS NVARCHAR(100))";
            var joinTienda = hayTienda ? "\n    LEFT JOIN dbo.Tiendas t ON t.IdTienda = mc.IdTienda" : "";
            // The pieces view is used only if both the caller and PiezasVendidasSql.Habilitada
            // allow it; it changes the article and mesero-by-article queries to count through pv
            // instead of the raw detail line, and their ORDER BY relies on ColumnasNuevas
            // producing TotalPiezas.
            conVistaPiezas = PiezasVendidasSql.Habilitada(conVistaPiezas);
            var unirPiezas = conVistaPiezas
                ? PiezasVendidasSql.Unir(true, "mc.IdVenta", "dc.Linea", "dc.IdArticulo", "dc.Cantidad", "pv")
                : "";
            var joinZona = zonasPorClave ? "\n    LEFT JOIN dbo.Zonas z ON z.IdZona = ms.IdZona" : "";
            var zonaNom  = zonasPorClave ? "COALESCE(z.Nombre, ms.Zona, N'')" : "ISNULL(ms.Zona, N'')";
            // Without zones by key there is no zone id, so the zone report groups by zone text
            // alone, carrying a NULL of type INT as IdZonaK.
            var zonaId   = zonasPorClave ? "ms.IdZona" : "CAST(NULL AS INT)";

            // Each report groups a row-level subquery q; the store id is grouped with its name so
            // two stores with the same name never merge. Sums use ISNULL so an empty group gives
            // 0, and ratios divide by NULLIF(..., 0) so zero diners give NULL instead of an error.
            // Example: a mesero with 3 comandas, 900 in total, 6 diners gives Promedio 300 and
            // TicketPorComensal 150. The mesero reports use INNER JOIN Meseros, so comandas
            // without a known mesero are left out. The grouped and heat-map arms apply only when
            // agrupador is given; without it those types fall to the last arm.
            return tipo switch
            {
                TipoMesero => $@"
SELECT q.Tienda, q.Mesero, q.IdTiendaK AS IdTienda, q.IdMeseroK AS IdMesero,
       COUNT(*)                  AS Comandas,
       COUNT(DISTINCT q.IdMesaK) AS MesasAtendidas,
       SUM(q.Personas)           AS Personas,
       ISNULL(SUM(q.Importe), 0) AS Total,
       ISNULL(AVG(q.Importe), 0) AS Promedio,
       ISNULL(SUM(q.Importe), 0) / NULLIF(SUM(q.Personas), 0) AS TicketPorComensal
FROM (
    SELECT {tiendaId} AS IdTiendaK, {tiendaNom} AS Tienda,
           mc.IdMesero AS IdMeseroK,
           RTRIM(ISNULL(m.Nombre, N'') + N' ' + ISNULL(m.Apellidos, N'')) AS Mesero,
           mc.IdMesa AS IdMesaK,
           mc.NumPersonas AS Personas,
           mc.Total AS Importe
    FROM   dbo.MaestroComandas mc
    INNER JOIN dbo.Meseros m ON m.IdMesero = mc.IdMesero{joinTienda}
    WHERE  mc.Status = 5{where}{viva}
) q
GROUP BY q.IdTiendaK, q.Tienda, q.IdMeseroK, q.Mesero
ORDER BY q.Tienda, Total DESC",

                TipoMesa => $@"
SELECT q.Tienda, q.Mesa, q.Zona,
       COUNT(*)                  AS Comandas,
       ISNULL(SUM(q.Importe), 0) AS Total,
       ISNULL(AVG(q.Importe), 0) AS Promedio
FROM (
    SELECT {tiendaId} AS IdTiendaK, {tiendaNom} AS Tienda,
           mc.IdMesa AS IdMesaK,
           ISNULL(CAST(ms.Numero AS NVARCHAR(20)), N'(sin mesa)') AS Mesa,
           {zonaNom} AS Zona,
           mc.Total AS Importe
    FROM   dbo.MaestroComandas mc
    LEFT JOIN dbo.Mesas ms ON ms.IdMesa = mc.IdMesa{joinZona}{joinTienda}
    WHERE  mc.Status = 5{where}{viva}
) q
GROUP BY q.IdTiendaK, q.Tienda, q.IdMesaK, q.Mesa, q.Zona
ORDER BY q.Tienda, Total DESC",

                TipoZona => $@"
SELECT q.Tienda, q.Zona,
       COUNT(*)                  AS Comandas,
       ISNULL(SUM(q.Importe), 0) AS Total,
       ISNULL(AVG(q.Importe), 0) AS Promedio
FROM (
    SELECT {tiendaId} AS IdTiendaK, {tiendaNom} AS Tienda,
           {zonaId} AS IdZonaK,
           CASE WHEN ms.IdMesa IS NULL THEN N'(sin mesa)' ELSE {zonaNom} END AS Zona,
           mc.Total AS Importe
    FROM   dbo.MaestroComandas mc
    LEFT JOIN dbo.Mesas ms ON ms.IdMesa = mc.IdMesa{joinZona}{joinTienda}
    WHERE  mc.Status = 5{where}{viva}
) q
GROUP BY q.IdTiendaK, q.Tienda, q.IdZonaK, q.Zona
ORDER BY q.Tienda, Total DESC",

                TipoArticulos => conVistaPiezas
                    ? $@"
SELECT q.Tienda, q.Clave, q.Articulo,
       SUM(q.Cant)            AS Cantidad,
       {PiezasVendidasSql.ColumnasNuevas("q")},
       ISNULL(SUM(q.Imp), 0)  AS Importe
FROM (
    SELECT {tiendaId} AS IdTiendaK, {tiendaNom} AS Tienda,
           pv.IdArticulo AS IdArticuloK,
           a.Clave AS Clave,
           a.Nombre AS Articulo,
           {PiezasVendidasSql.DelRenglon("dc.Cantidad", "pv")} AS Cant,
           {PiezasVendidasSql.DelRenglon("dc.Total", "pv")} AS Imp,
           pv.EnCombo AS EnCombo,
           pv.Piezas AS Piezas
    FROM   dbo.DetalleComandas dc
    INNER JOIN dbo.MaestroComandas mc ON mc.IdComanda = dc.IdComanda
    {unirPiezas}
    INNER JOIN dbo.Articulos a ON a.IdArticulo = pv.IdArticulo{joinTienda}
    WHERE  mc.Status = 5 AND dc.Status <> 5{where}{viva}
) q
GROUP BY q.IdTiendaK, q.Tienda, q.IdArticuloK, q.Clave, q.Articulo
ORDER BY q.Tienda, TotalPiezas DESC"
                    : $@"
SELECT q.Tienda, q.Clave, q.Articulo,
       SUM(q.Cant)            AS Cantidad,
       ISNULL(SUM(q.Imp), 0)  AS Importe
FROM (
    SELECT {tiendaId} AS IdTiendaK, {tiendaNom} AS Tienda,
           dc.IdArticulo AS IdArticuloK,
           a.Clave AS Clave,
           a.Nombre AS Articulo,
           dc.Cantidad AS Cant,
           dc.Total AS Imp
    FROM   dbo.DetalleComandas dc
    INNER JOIN dbo.MaestroComandas mc ON mc.IdComanda = dc.IdComanda
    INNER JOIN dbo.Articulos a ON a.IdArticulo = dc.IdArticulo{joinTienda}
    WHERE  mc.Status = 5 AND dc.Status <> 5{where}{viva}
) q
GROUP BY q.IdTiendaK, q.Tienda, q.IdArticuloK, q.Clave, q.Articulo
ORDER BY q.Tienda, Cantidad DESC",

                TipoPlataforma => $@"
SELECT q.Tienda, q.IdPlataformaK AS IdPlataforma, q.Plataforma,
       COUNT(*)                  AS Comandas,
       ISNULL(SUM(q.Importe), 0) AS Total,
       ISNULL(AVG(q.Importe), 0) AS Promedio,
       MAX(q.ComisionPct)        AS ComisionPct
FROM (
    SELECT {tiendaId} AS IdTiendaK, {tiendaNom} AS Tienda,
           CASE WHEN mc.IdPlataformaDelivery IS NOT NULL THEN mc.IdPlataformaDelivery
                {(hayTipoServicio ? "WHEN mc.TipoServicio = 4 THEN -1" : "")}
                ELSE 0 END AS IdPlataformaK,
           CASE WHEN mc.IdPlataformaDelivery IS NOT NULL
                     THEN ISNULL(NULLIF(LTRIM(RTRIM(p.Nombre)), N''), N'Plataforma ' + CAST(mc.IdPlataformaDelivery AS NVARCHAR(20)))
                {(hayTipoServicio ? "WHEN mc.TipoServicio = 4 THEN N'(plataforma sin ligar)'" : "")}
                ELSE N'(no es de plataforma)' END AS Plataforma,
           ISNULL(p.ComisionPct, 0) AS ComisionPct,
           mc.Total AS Importe
    FROM   dbo.MaestroComandas mc
    LEFT JOIN dbo.PlataformasDelivery p ON p.IdPlataforma = mc.IdPlataformaDelivery{joinTienda}
    WHERE  mc.Status = 5{where}{viva}
) q
GROUP BY q.IdTiendaK, q.Tienda, q.IdPlataformaK, q.Plataforma
ORDER BY q.Tienda, CASE WHEN q.IdPlataformaK > 0 THEN 0 ELSE 1 END, Total DESC",

                // Por fecha de cierre: cuentas, mesas, comensales y ticket de cada dia.
                TipoPorFecha => $@"
SELECT q.Tienda, q.Fecha,
       COUNT(*)                  AS Comandas,
       COUNT(DISTINCT q.IdMesaK) AS MesasAtendidas,
       SUM(q.Personas)           AS Comensales,
       ISNULL(SUM(q.Importe), 0) AS Total,
       ISNULL(AVG(q.Importe), 0) AS Promedio,
       ISNULL(SUM(q.Importe), 0) / NULLIF(SUM(q.Personas), 0) AS TicketPorComensal
FROM (
    SELECT {tiendaId} AS IdTiendaK, {tiendaNom} AS Tienda,
           CAST(mc.FechaCierre AS DATE) AS Fecha,
           mc.IdMesa AS IdMesaK,
           mc.NumPersonas AS Personas,
           mc.Total AS Importe
    FROM   dbo.MaestroComandas mc{joinTienda}
    WHERE  mc.Status = 5{where}{viva}
) q
GROUP BY q.IdTiendaK, q.Tienda, q.Fecha
ORDER BY q.Fecha, q.Tienda",

                TipoComensalesMesa => $@"
SELECT q.Tienda, q.Mesa, q.Zona,
       COUNT(*)                  AS Comandas,
       SUM(q.Personas)           AS Comensales,
       CAST(SUM(q.Personas) AS DECIMAL(18, 2)) / NULLIF(COUNT(*), 0) AS ComensalesPorCuenta,
       ISNULL(SUM(q.Importe), 0) AS Total,
       ISNULL(SUM(q.Importe), 0) / NULLIF(SUM(q.Personas), 0) AS TicketPorComensal
FROM (
    SELECT {tiendaId} AS IdTiendaK, {tiendaNom} AS Tienda,
           mc.IdMesa AS IdMesaK,
           ISNULL(CAST(ms.Numero AS NVARCHAR(20)), N'(sin mesa)') AS Mesa,
           {zonaNom} AS Zona,
           mc.NumPersonas AS Personas,
           mc.Total AS Importe
    FROM   dbo.MaestroComandas mc
    LEFT JOIN dbo.Mesas ms ON ms.IdMesa = mc.IdMesa{joinZona}{joinTienda}
    WHERE  mc.Status = 5{where}{viva}
) q
GROUP BY q.IdTiendaK, q.Tienda, q.IdMesaK, q.Mesa, q.Zona
ORDER BY q.Tienda, Comensales DESC",

                TipoCalorCategoria or TipoCalorFamilia or TipoCalorSubfamilia or TipoCalorArticulo
                    when agrupador is { } g => $@"
SELECT q.Tienda, q.IdMeseroK, q.Mesero, q.IdGrupoK, q.Grupo,
       ISNULL(SUM(q.Imp), 0) AS Importe
FROM (
    SELECT {tiendaId} AS IdTiendaK, {tiendaNom} AS Tienda,
           mc.IdMesero AS IdMeseroK,
           RTRIM(ISNULL(m.Nombre, N'') + N' ' + ISNULL(m.Apellidos, N'')) AS Mesero,
           {g.Clave} AS IdGrupoK,
           {g.Etiqueta} AS Grupo,
           dc.Total AS Imp
    FROM   dbo.DetalleComandas dc
    INNER JOIN dbo.MaestroComandas mc ON mc.IdComanda = dc.IdComanda
    INNER JOIN dbo.Meseros m ON m.IdMesero = mc.IdMesero
    INNER JOIN dbo.Articulos a ON a.IdArticulo = dc.IdArticulo{g.Join}{joinTienda}
    WHERE  mc.Status = 5 AND dc.Status <> 5{where}{viva}
) q
GROUP BY q.IdTiendaK, q.Tienda, q.IdMeseroK, q.Mesero, q.IdGrupoK, q.Grupo",

                TipoCategoria or TipoFamilia or TipoSubfamilia
                    when agrupador is { } g => $@"
SELECT q.Tienda, q.Grupo AS {(tipo == TipoFamilia ? "Familia" : tipo == TipoCategoria ? "Categoria" : "Subfamilia")},
       SUM(q.Cant)            AS Cantidad,
       ISNULL(SUM(q.Imp), 0)  AS Importe
FROM (
    SELECT {tiendaId} AS IdTiendaK, {tiendaNom} AS Tienda,
           {g.Clave} AS IdGrupoK,
           {g.Etiqueta} AS Grupo,
           dc.Cantidad AS Cant,
           dc.Total AS Imp
    FROM   dbo.DetalleComandas dc
    INNER JOIN dbo.MaestroComandas mc ON mc.IdComanda = dc.IdComanda
    INNER JOIN dbo.Articulos a ON a.IdArticulo = dc.IdArticulo{g.Join}{joinTienda}
    WHERE  mc.Status = 5 AND dc.Status <> 5{where}{viva}
) q
GROUP BY q.IdTiendaK, q.Tienda, q.IdGrupoK, q.Grupo
ORDER BY q.Tienda, Importe DESC",

                // Piezas de cada mesero, artículo por artículo: lo que vendió, no el ticket.
                TipoMeseroArticulo => conVistaPiezas
                    ? $@"
SELECT q.Tienda, q.IdMeseroK AS IdMesero, q.Mesero, q.Clave, q.Articulo,
       SUM(q.Cant)            AS Cantidad,
       {PiezasVendidasSql.ColumnasNuevas("q")},
       ISNULL(SUM(q.Imp), 0)  AS Importe
FROM (
    SELECT {tiendaId} AS IdTiendaK, {tiendaNom} AS Tienda,
           mc.IdMesero AS IdMeseroK,
           RTRIM(ISNULL(m.Nombre, N'') + N' ' + ISNULL(m.Apellidos, N'')) AS Mesero,
           pv.IdArticulo AS IdArticuloK,
           a.Clave AS Clave,
           a.Nombre AS Articulo,
           {PiezasVendidasSql.DelRenglon("dc.Cantidad", "pv")} AS Cant,
           {PiezasVendidasSql.DelRenglon("dc.Total", "pv")} AS Imp,
           pv.EnCombo AS EnCombo,
           pv.Piezas AS Piezas
    FROM   dbo.DetalleComandas dc
    INNER JOIN dbo.MaestroComandas mc ON mc.IdComanda = dc.IdComanda
    {unirPiezas}
    INNER JOIN dbo.Meseros m ON m.IdMesero = mc.IdMesero
    INNER JOIN dbo.Articulos a ON a.IdArticulo = pv.IdArticulo{joinTienda}
    WHERE  mc.Status = 5 AND dc.Status <> 5{where}{viva}
) q
GROUP BY q.IdTiendaK, q.Tienda, q.IdMeseroK, q.Mesero, q.IdArticuloK, q.Clave, q.Articulo
ORDER BY q.Tienda, q.Mesero, Importe DESC"
                    : $@"
SELECT q.Tienda, q.IdMeseroK AS IdMesero, q.Mesero, q.Clave, q.Articulo,
       SUM(q.Cant)            AS Cantidad,
       ISNULL(SUM(q.Imp), 0)  AS Importe
FROM (
    SELECT {tiendaId} AS IdTiendaK, {tiendaNom} AS Tienda,
           mc.IdMesero AS IdMeseroK,
           RTRIM(ISNULL(m.Nombre, N'') + N' ' + ISNULL(m.Apellidos, N'')) AS Mesero,
           dc.IdArticulo AS IdArticuloK,
           a.Clave AS Clave,
           a.Nombre AS Articulo,
           dc.Cantidad AS Cant,
           dc.Total AS Imp
    FROM   dbo.DetalleComandas dc
    INNER JOIN dbo.MaestroComandas mc ON mc.IdComanda = dc.IdComanda
    INNER JOIN dbo.Meseros m ON m.IdMesero = mc.IdMesero
    INNER JOIN dbo.Articulos a ON a.IdArticulo = dc.IdArticulo{joinTienda}
    WHERE  mc.Status = 5 AND dc.Status <> 5{where}{viva}
) q
GROUP BY q.IdTiendaK, q.Tienda, q.IdMeseroK, q.Mesero, q.IdArticuloK, q.Clave, q.Articulo
ORDER BY q.Tienda, q.Mesero, Importe DESC",

                // Tiempo de cocina (y cualquier otro tipo).
                _ => $@"
SELECT q.Tienda, q.Articulo,
       COUNT(*)                                  AS Veces,
       AVG(CAST(q.Minutos AS DECIMAL(18, 2)))    AS PromMin,
       MAX(q.Minutos)                            AS MaxMin
FROM (
    SELECT {tiendaId} AS IdTiendaK, {tiendaNom} AS Tienda,
           dc.IdArticulo AS IdArticuloK,
           a.Nombre AS Articulo,
           dc.MinutosCocina AS Minutos
    FROM   dbo.DetalleComandas dc
    INNER JOIN dbo.MaestroComandas mc ON mc.IdComanda = dc.IdComanda
    INNER JOIN dbo.Articulos a ON a.IdArticulo = dc.IdArticulo{joinTienda}
    WHERE  dc.MinutosCocina IS NOT NULL{where}
) q
GROUP BY q.IdTiendaK, q.Tienda, q.IdArticuloK, q.Articulo
ORDER BY q.Tienda, PromMin DESC",
            };
        }

        /// <summary>Expresion que agrupa por categoria/familia/subfamilia: la clave, el JOIN al catalogo y
        /// la etiqueta. Con catalogo se usa su nombre; sin el, o sin nombre, la etiqueta lleva la clave,
        /// y un articulo sin dato no desaparece del reporte.</summary>
        internal static (string Clave, string Join, string Etiqueta) ExpresionAgrupador(
            string colArt, string tabla, string singular, string sin, bool hayCatalogo)
        {
            // Example for IdFamilia without a catalog: key "a.IdFamilia", no join, and a label
            // reading "(sin familia)" for NULL and "Familia 7" for id 7. With a catalog the join
            // uses alias g, and the label is the trimmed catalog name, falling back to that same
            // text when the name is blank or the catalog row is missing. The arguments are written
            // into the SQL as given; the callers pass the fixed values from AgrupadorDe.
            var planteada = $"CASE WHEN a.{colArt} IS NULL THEN N'{sin}' ELSE N'{singular} ' + CAST(a.{colArt} AS NVARCHAR(20)) END";
            if (!hayCatalogo) return ("a." + colArt, "", planteada);
            return ("a." + colArt,
                    $"\n    LEFT JOIN dbo.{tabla} g ON g.{colArt} = a.{colArt}",
                    "COALESCE(NULLIF(LTRIM(RTRIM(g.Nombre)), N''), " + planteada + ")");
        }

        /// <summary>
        /// Solo cuentan las comandas cuya venta existe y (si la base lo guarda) no esta cancelada; si
        /// la venta se liga por comanda, tambien las que no traen IdVenta.
        /// </summary>
        internal static string CondicionVentaViva(bool ligaPorComanda, bool hayCancelada)
        {
            // Example with both flags: " AND (EXISTS (... vv.IdVenta = mc.IdVenta AND
            // ISNULL(vv.Cancelada, 0) = 0) OR (mc.IdVenta IS NULL AND EXISTS (... vv.IdComanda =
            // mc.IdComanda AND ...)))". Without ligaPorComanda, a comanda with no IdVenta fails
            // the only EXISTS and drops out. The leading " AND" lets callers append the text right
            // after their other conditions.
            var noCancelada = hayCancelada ? " AND ISNULL(vv.Cancelada, 0) = 0" : "";
            return " AND (EXISTS (SELECT 1 FROM dbo.Ventas vv WHERE vv.IdVenta = mc.IdVenta" + noCancelada + ")" +
                   (ligaPorComanda
                       ? " OR (mc.IdVenta IS NULL AND EXISTS (SELECT 1 FROM dbo.Ventas vv WHERE vv.IdComanda = mc.IdComanda" + noCancelada + "))"
                       : "") +
                   ")";
        }

        /// <summary>
        /// La comision estimada de plataforma (total * porcentaje del catalogo). La formula vive en
        /// <see cref="IxriZo.Core.Plataformas.VentaPlataforma"/>; la configuracion decide si se muestra.
        /// </summary>
        internal static void AgregarComisionEstimada(DataTable dt,
            bool? mostrarForzado = null)
        {
            // A configuration read that throws is logged and treated as "show", so a configuration
            // problem never hides the estimate.
            bool Mostrar()
            {
                try
                {
                    return VentaPlataforma.MostrarComisionEstimada(new ConfigService().Get("RPT_PLATAFORMA_COMISION_ESTIMADA"));
                }
                catch (Exception ex)
                {
                    AppLogger.Debug("[ReportesRestauranteFrm] comisión estimada: " + ex.Message);
                    return true;
                }
            }
            // A value in mostrarForzado skips the configuration read entirely.
            bool muestra = mostrarForzado ?? Mostrar();

            if (!muestra)
            {
                // When hidden, the percentage column goes as well, leaving the platform report
                // with count, total and average.
                if (dt.Columns.Contains("ComisionPct")) dt.Columns.Remove("ComisionPct");
                return;
            }

            var colEst = dt.Columns.Add("ComisionEstimada", typeof(decimal));
            // La columna que llega de la consulta puede venir de solo lectura.
            dt.Columns["ComisionPct"]!.ReadOnly = false;

            foreach (DataRow row in dt.Rows)
            {
                // The platform SQL gives a positive id to a linked platform, -1 to a delivery
                // comanda with no platform linked and 0 to everything else; only positive ids get
                // a percentage and an estimate, and the others show both cells empty.
                var idP = row["IdPlataforma"] == DBNull.Value ? 0 : Convert.ToInt32(row["IdPlataforma"], CultureInfo.InvariantCulture);
                // La fila de fuera de plataforma no lleva estimado ni porcentaje.
                if (idP <= 0)
                {
                    row[colEst] = DBNull.Value;
                    row["ComisionPct"] = DBNull.Value;
                    continue;
                }
                var tot = row["Total"] == DBNull.Value ? 0m : Convert.ToDecimal(row["Total"], CultureInfo.InvariantCulture);
                // A null total or percentage counts as zero, so a platform without a catalog
                // percentage is estimated at 0 %.
                var pct = row["ComisionPct"] == DBNull.Value ? 0m : Convert.ToDecimal(row["ComisionPct"], CultureInfo.InvariantCulture);
                row[colEst] = VentaPlataforma.ComisionEstimada(tot, pct);
            }
        }

        /// <summary>
        /// Propina por mesero y tienda, en una consulta aparte de la de ventas. Si falla, el reporte
        /// sale sin propina y el pie lo avisa.
        /// </summary>
        private void AgregarPropinas(Microsoft.Data.SqlClient.SqlConnection cnn, DataTable dt, bool hayTienda)
        {
            try
            {
                var esquema = EsquemaReporteMesero.Sondear(cnn, null);
                if (!esquema.HayPropina) return;          // sin pagos no hay de donde sacarla

                // A payments table with no amount column is an error, not "no tips": the exception
                // reaches the catch, which sets _propinaNoLeida so the footer says the tip could
                // not be read.
                if (esquema.ColMonto == null)
                    throw new InvalidOperationException("dbo.Pagos no tiene la columna Monto ni Importe.");

                using var cmdP = new Microsoft.Data.SqlClient.SqlCommand { Connection = cnn };
                // Los mismos filtros de la barra que la consulta de ventas.
                var whereP = _filtros.ConstruirWhere(cmdP, "mc.FechaCierre", hayTienda ? "mc.IdTienda" : null,
                                                     null, null, null, null, null, false);
                // The tip query takes the same close-date and store conditions as the sales query,
                // so both cover the same comandas.
                cmdP.CommandText = ReporteMeseroSql.PropinasGrid(esquema, whereP);

                var pagos = new DataTable();
                using (var da = new Microsoft.Data.SqlClient.SqlDataAdapter(cmdP)) da.Fill(pagos);

                // FormasPagoFlags.EsCreditoClientes tells, for each payment form, whether it is
                // customer credit; the flag travels with each payment into Prorratear.
                AgregarColumnasPropina(dt, pagos, FormasPagoFlags.EsCreditoClientes);
            }
            catch (Exception ex)
            {
                // Logged as a warning and swallowed; the sales columns already in dt stay as they
                // are.
                AppLogger.Warn("[ReportesRestauranteFrm] propinas por mesero: " + ex.Message);
                _propinaNoLeida = true;
            }
        }

        /// <summary>
        /// Agrega a la tabla por mesero la propina total, una columna por cada forma de pago que la
        /// cobro y la venta mas propina. Los pagos llegan un renglon por pago de cada cuenta; el
        /// reparto de la propina entre formas lo hace
        /// <see cref="PropinaPorForma.Prorratear(IReadOnlyList{PagoTicket})"/>.
        /// </summary>
        internal static void AgregarColumnasPropina(DataTable porMesero, DataTable pagos,
                                                    Func<int, bool> esCreditoClientes)
        {
            static int Entero(object dv) => dv == DBNull.Value ? 0 : Convert.ToInt32(dv, CultureInfo.InvariantCulture);
            static decimal Importe(object ec) => ec == DBNull.Value ? 0m : Convert.ToDecimal(ec, CultureInfo.InvariantCulture);

            // Payment rows are grouped by IdVenta; a ticket's store and mesero are taken from its
            // first payment row.
            var cuentas = new Dictionary<int, ((int Tienda, int Mesero) Cuenta, List<PagoTicket> Pagos)>();
            var forma = new Dictionary<int, string>();       // el nombre de cada forma de pago
            foreach (DataRow row in pagos.Rows)
            {
                var idVenta = Entero(row["IdVenta"]);
                var idForma = Entero(row["IdFormaPago"]);

                // The last row seen sets each form's name, trimmed.
                forma[idForma] = (Convert.ToString(row["Forma"], CultureInfo.InvariantCulture) ?? string.Empty).Trim();

                if (!cuentas.TryGetValue(idVenta, out var ticket))
                    cuentas[idVenta] = ticket = ((Entero(row["IdTienda"]), Entero(row["IdMesero"])), new());

                // PorForma is optional in the payment rows; without that column every payment is
                // passed as not per form.
                var porForma = row.Table.Columns.Contains("PorForma") && Entero(row["PorForma"]) == 1;
                ticket.Pagos.Add(new PagoTicket(idForma, Importe(row["Monto"]), Importe(row["Propina"]),
                                                esCreditoClientes(idForma), porForma));
            }

            // --- El cálculo: un reparto por cuenta pagada, cada forma lleva su parte de la propina --
            var acumulado = new Dictionary<(int, int), decimal>();
            // Three sums: tip per (store, mesero), tip per (store, mesero, form), and tip per form
            // across all meseros, which only orders the form columns.
            var porLoFormaPorCuenta = new Dictionary<(int, int, int), decimal>();
            var cuantaFormas = new Dictionary<int, decimal>();

            foreach (var (cuenta, pagosTicket) in cuentas.Values)
            {
                var prop = cuenta;
                // Each (form, amount) pair that Prorratear returns for a ticket is added into the
                // three sums.
                foreach (var (formaId, importe) in PropinaPorForma.Prorratear(pagosTicket))
                {
                    acumulado[prop] = (acumulado.TryGetValue(prop, out var a) ? a : 0m) + importe;
                    var llavez = (prop.Tienda, prop.Mesero, formaId);
                    porLoFormaPorCuenta[llavez] = (porLoFormaPorCuenta.TryGetValue(llavez, out var b) ? b : 0m) + importe;
                    cuantaFormas[formaId] = (cuantaFormas.TryGetValue(formaId, out var c) ? c : 0m) + importe;
                }
            }

            // --- Las columnas: la propina, una por forma que genero propina, y la venta mas propina -----
            var despues = porMesero.Columns.Contains("Total") ? porMesero.Columns["Total"]!.Ordinal + 1 : porMesero.Columns.Count;

            // Propina goes right after Total, or at the end when there is no Total, and despues
            // moves on so each new column lands after the previous one. Example: Total at ordinal
            // 7 gives Propina 8, two form columns at 9 and 10, and VentaMasPropina at 11.
            var porVentaMasPropina = porMesero.Columns.Add("Propina", typeof(decimal));
            porVentaMasPropina.SetOrdinal(despues++);

            var columnaDeForma = new Dictionary<int, DataColumn>();
            // Seeded with the table's existing column names, compared without case, so a form
            // column can never take the name of a column already there.
            var nombres = new System.Collections.Generic.HashSet<string>(porMesero.Columns.Cast<DataColumn>().Select(c => c.ColumnName), StringComparer.OrdinalIgnoreCase);
            // Las formas van de la que mas propina junto a la que menos.
            var orden = System.Linq.Enumerable.ThenBy(
                    System.Linq.Enumerable.OrderByDescending(System.Linq.Enumerable.Where(
                        (IEnumerable<KeyValuePair<int, decimal>>)cuantaFormas, x => x.Value != 0m), x => x.Value), x => x.Key).Select(x => x.Key);
            // Forms whose tip adds up to zero get no column; equal tip totals are ordered by form
            // id.
            foreach (var formaId in orden)
            {
                // A form with no name in the payments is shown as "Forma" plus its id.
                var nombre = (forma.TryGetValue(formaId, out var f) && f.Length > 0) ? f : "Forma " + formaId.ToString(CultureInfo.InvariantCulture);
                var encabezado = PrefijoPropinaForma + nombre;

                // Dos formas con el mismo nombre no son la misma columna: se numeran.
                var titulo = encabezado;
                // Example: two forms both named "Tarjeta" give "Propina · Tarjeta" and "Propina ·
                // Tarjeta (2)".
                var n = 2;
                while (!nombres.Add(titulo)) titulo = $"{encabezado} ({n++})";

                var pos = porMesero.Columns.Add(titulo, typeof(decimal));
                pos.SetOrdinal(despues++);
                columnaDeForma[formaId] = pos;
            }

            var columnaDelTotal = porMesero.Columns.Add("VentaMasPropina", typeof(decimal));
            columnaDelTotal.SetOrdinal(despues);

            foreach (DataRow row in porMesero.Rows)
            {
                // Rows are matched by the IdTienda and IdMesero the mesero SQL returns; a mesero
                // with no tip gets 0 in every tip column, and tips of meseros absent from these
                // rows are not shown anywhere.
                var clave = (tienda: Entero(row["IdTienda"]), mesero: Entero(row["IdMesero"]));
                var total = acumulado.TryGetValue(clave, out var t) ? t : 0m;
                row[porVentaMasPropina] = total;

                foreach (var (formaId, posForma) in columnaDeForma)
                    row[posForma] = porLoFormaPorCuenta.TryGetValue((clave.tienda, clave.mesero, formaId), out var v) ? v : 0m;

                // La venta mas toda la propina del mesero.
                var venta = porMesero.Columns.Contains("Total") ? Importe(row["Total"]) : 0m;
                // Example: Total 1200.00 and tips of 150.00 give VentaMasPropina 1350.00.
                row[columnaDelTotal] = venta + total;
            }
        }

        /// <summary>
        /// Convierte la tabla larga (mesero, grupo, importe) en la matriz ancha del mapa de calor: un
        /// renglon por mesero, una columna por cada uno de los grupos mas vendidos (hasta
        /// <see cref="ColumnasCalor"/>), "Otros" para el resto y el total del mesero.
        /// </summary>
        internal static DataTable MapaDeCalor(DataTable largo, string nombreGrupo)
        {
            // 1) El total y el nombre de cada grupo.
            var totalGrupo = new Dictionary<string, decimal>(StringComparer.Ordinal);
            var nombreDe   = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (DataRow row in largo.Rows)
            {
                // Group ids are compared as text; the last row seen sets each group's name.
                var idGrupo = Convert.ToString(row["IdGrupoK"], CultureInfo.InvariantCulture) ?? "";
                var importe = row["Importe"] == DBNull.Value
                    ? 0m : Convert.ToDecimal(row["Importe"], CultureInfo.InvariantCulture);

                totalGrupo[idGrupo] = (totalGrupo.TryGetValue(idGrupo, out var t) ? t : 0m) + importe;
                nombreDe[idGrupo] = Convert.ToString(row["Grupo"], CultureInfo.InvariantCulture) ?? "";
            }

            // 2) Los grupos mas vendidos primero; a igual venta, por nombre.
            var ordenados = new List<string>(totalGrupo.Keys);
            // Example: groups selling 500, 800 and 800 order as the two 800 groups first, by
            // ordinal name, then the 500 one.
            ordenados.Sort((x, y) => totalGrupo[y] != totalGrupo[x]
                ? totalGrupo[y].CompareTo(totalGrupo[x])
                : string.CompareOrdinal(nombreDe[x], nombreDe[y]));

            // Only the first ColumnasCalor (25) groups get a column of their own; with 30 groups
            // the other five are added into "Otros", which exists only when there are more than
            // 25.
            var principales = new HashSet<string>(
                ordenados.GetRange(0, Math.Min(ColumnasCalor, ordenados.Count)),
                StringComparer.Ordinal);
            var huboOtros = ordenados.Count > ColumnasCalor;

            // 3) La tabla ancha
            var anchas = new DataTable();
            anchas.Columns.Add("Tienda", typeof(string));
            anchas.Columns.Add("Mesero", typeof(string));

            var columnaDeGrupo = new Dictionary<string, string>(StringComparer.Ordinal);
            // The fixed names are reserved first and compared without case, so a group named
            // "Otros" or "Mesero" gets a numbered column such as "Otros (2)" and never shares a
            // fixed one.
            var usados = new HashSet<string>(new[] { "Tienda", "Mesero", "Otros", "TotalMesero" },
                                             StringComparer.OrdinalIgnoreCase);
            foreach (var idGrupo in ordenados)
            {
                if (!principales.Contains(idGrupo)) continue;
                // A group without a name shows as the label plus its id, e.g. "Familia 12".
                var nombre = string.IsNullOrWhiteSpace(nombreDe[idGrupo])
                    ? nombreGrupo + " " + idGrupo
                    : nombreDe[idGrupo].Trim();

                // Dos grupos con el mismo nombre no pueden compartir columna: se numeran.
                var col = nombre;
                var n = 2;
                while (!usados.Add(col)) col = $"{nombre} ({n++})";

                columnaDeGrupo[idGrupo] = col;
                anchas.Columns.Add(col, typeof(decimal));
            }
            if (huboOtros) anchas.Columns.Add("Otros", typeof(decimal));
            anchas.Columns.Add("TotalMesero", typeof(decimal));

            // 4) El importe de cada mesero en cada grupo.
            var meseros = new Dictionary<string, DataRow>(StringComparer.Ordinal);

            foreach (DataRow row in largo.Rows)
            {
                var idMesero = Convert.ToString(row["Tienda"], CultureInfo.InvariantCulture) + "\u0001" +
                               Convert.ToString(row["IdMeseroK"], CultureInfo.InvariantCulture);
                if (!meseros.TryGetValue(idMesero, out var fila))
                {
                    fila = anchas.NewRow();
                    fila["Tienda"] = row["Tienda"];
                    fila["Mesero"] = row["Mesero"];
                    // TotalMesero starts at 0 so it can be added to; group cells start as DBNull
                    // and stay empty where the mesero sold nothing.
                    fila["TotalMesero"] = 0m;
                    anchas.Rows.Add(fila);
                    meseros[idMesero] = fila;
                }

                var idGrupo = Convert.ToString(row["IdGrupoK"], CultureInfo.InvariantCulture) ?? "";
                var importe = row["Importe"] == DBNull.Value
                    ? 0m : Convert.ToDecimal(row["Importe"], CultureInfo.InvariantCulture);
                // Groups outside the top ones go to "Otros", a column that exists whenever such a
                // group exists.
                var col = columnaDeGrupo.TryGetValue(idGrupo, out var c) ? c : "Otros";
                fila[col] = (fila[col] == DBNull.Value ? 0m : (decimal)fila[col]) + importe;
                // TotalMesero adds every group, Otros included, so it equals the mesero's whole
                // sale in the long table.
                fila["TotalMesero"] = (decimal)fila["TotalMesero"] + importe;
            }

            // 5) El mesero que mas vende, arriba.
            return new DataView(anchas) { Sort = "TotalMesero DESC" }.ToTable();
        }

        /// <summary>
        /// Pinta cada celda numerica (salvo los totales) con una escala de dos colores, de cero al
        /// maximo de toda la matriz.
        /// </summary>
        private void PintarCalor(DataTable dt)
        {
            static bool EsTotal(string f) => f == "TotalMesero" || f == "TotalFila";

            // Cleared first so a second call never stacks rules on the same columns.
            _view.FormatRules.Clear();

            // The maximum is taken over every measure cell, totals excluded; with a maximum of
            // 1200, a cell of 600 is painted halfway between the two colors in any column.
            decimal maximo = 0m;
            foreach (DataRow row in dt.Rows)
                foreach (DataColumn col in dt.Columns)
                    if (col.DataType == typeof(decimal) && !EsTotal(col.ColumnName) && row[col] != DBNull.Value)
                        maximo = Math.Max(maximo, (decimal)row[col]);

            // Sin importe no hay nada que pintar.
            if (maximo <= 0m) return;

            foreach (DataColumn col in dt.Columns)
            {
                if (col.DataType != typeof(decimal) || EsTotal(col.ColumnName)) continue;
                var gridCol = _view.Columns.ColumnByFieldName(col.ColumnName);
                // Data columns that the view does not have are skipped.
                if (gridCol == null) continue;

                var regla = new GridFormatRule { Column = gridCol };

                // De 0 hasta el maximo de la matriz: la misma escala para todas las columnas.
                var escala = new FormatConditionRule2ColorScale
                {
                    MinimumType = DevExpress.XtraEditors.FormatConditionValueType.Number,
                    Minimum = 0m,
                    MaximumType = DevExpress.XtraEditors.FormatConditionValueType.Number,
                    Maximum = maximo,
                    // Del color de la superficie al naranja de la paleta.
                    MinimumColor = Paleta.Superficie,
                    MaximumColor = Tinte(Paleta.Naranja, 0.55f),
                };
                regla.Rule = escala;
                _view.FormatRules.Add(regla);
            }
        }

        /// <summary>
        /// Sets captions and formats by field name, hides internal ids, shows the store only where
        /// it helps, pins the mesero in heat matrices, then sets the footers and widths. The checks
        /// form one if/else chain in order, so a specific name must be tested before a broader
        /// "contains" test: TotalPiezas would otherwise take the money format through "total", and
        /// the "Propina · ..." columns are caught by their prefix first.
        /// </summary>
        private void FormatearColumnas(int tipo, DataTable dt, bool hayTienda)
        {
            foreach (GridColumn col in _view.Columns)
            {
                // The tests use the lower-cased name, so they ignore case.
                var f = col.FieldName.ToLowerInvariant();
                // The Titulos caption is applied first; a branch below may replace it.
                if (Titulos.TryGetValue(col.FieldName, out var titulo)) col.Caption = titulo;

                // In a heat matrix every column other than Tienda and Mesero, Otros and
                // TotalMesero included, is money, and the remaining branches are not tried.
                if (EsCalor(tipo) && col.FieldName is not ("Tienda" or "Mesero"))
                {
                    // En la matriz del mapa de calor todo lo numerico es importe.
                    col.DisplayFormat.FormatType = DevExpress.Utils.FormatType.Numeric;
                    col.DisplayFormat.FormatString = FormatoImporte;

                    if (f == "totalmesero")
                    {
                        col.Caption = "Total del mesero";
                        col.AppearanceCell.Font = Tipo.CuerpoFuerte;
                        col.AppearanceCell.Options.UseFont = true;
                        col.Fixed = FixedStyle.Right;
                    }
                }
                else if (f is "piezasencombos" or "totalpiezas")
                {
                    col.DisplayFormat.FormatType = DevExpress.Utils.FormatType.Numeric;
                    col.DisplayFormat.FormatString = "#,##0.###";
                }

                else if (f == "ticketporcomensal")
                {
                    col.Caption = "Ticket por comensal";
                    col.DisplayFormat.FormatType = DevExpress.Utils.FormatType.Numeric;
                    col.DisplayFormat.FormatString = FormatoImporte;
                }

                else if (f is "mesasatendidas" or "comensales")
                {
                    if (f == "mesasatendidas") col.Caption = "Mesas atendidas";
                    col.DisplayFormat.FormatType = DevExpress.Utils.FormatType.Numeric;
                    col.DisplayFormat.FormatString = "N0";
                }
                else if (f == "comensalesporcuenta")
                {
                    col.Caption = "Comensales por cuenta";
                    col.DisplayFormat.FormatType = DevExpress.Utils.FormatType.Numeric;
                    col.DisplayFormat.FormatString = "N1";
                }
                else if (f == "fecha")
                {
                    col.Caption = "Fecha (cierre)";
                    col.DisplayFormat.FormatType = DevExpress.Utils.FormatType.DateTime;
                    col.DisplayFormat.FormatString = "dd/MM/yyyy";
                }
                else if (f == "ventamaspropina" || f.StartsWith("propina", StringComparison.Ordinal))
                {
                    if (f == "ventamaspropina") col.Caption = "Venta + propina";
                    col.DisplayFormat.FormatType = DevExpress.Utils.FormatType.Numeric;
                    col.DisplayFormat.FormatString = FormatoImporte;
                }
                else if (f.Contains("total") || f.Contains("importe") ||
                         f.Contains("promedio"))
                {
                    // Broad match for Total, Importe, Promedio and any name that contains those
                    // words, which is why the piece, ticket, tip and sales-plus-tip columns are
                    // tested earlier.
                    col.DisplayFormat.FormatType = DevExpress.Utils.FormatType.Numeric;
                    col.DisplayFormat.FormatString = FormatoImporte;
                }
                else if (f == "cantidad")
                {
                    col.DisplayFormat.FormatType = DevExpress.Utils.FormatType.Numeric;
                    col.DisplayFormat.FormatString = "#,##0.###";
                }
                else if (f.Contains("personas") || f.Contains("comandas") || f.Contains("veces"))
                {
                    // Comandas, Personas and Veces are counts shown without decimals.
                    col.DisplayFormat.FormatType = DevExpress.Utils.FormatType.Numeric;
                    col.DisplayFormat.FormatString = "N0";
                }
                else if (f == "comisionpct")
                {
                    col.Caption = "Comisión % (catálogo)";
                    col.DisplayFormat.FormatType = DevExpress.Utils.FormatType.Numeric;
                    // The quoted " %" is literal text in the format, so 16 shows as "16 %"; the
                    // value is the catalog percentage as stored.
                    col.DisplayFormat.FormatString = "#,##0.##' %'";
                }
                else if (f == "comisionestimada")
                {
                    col.Caption = "Comisión estimada";
                    col.DisplayFormat.FormatType = DevExpress.Utils.FormatType.Numeric;
                    col.DisplayFormat.FormatString = FormatoImporte;
                }
                else if (f.Contains("min"))
                {
                    // Last in the chain: catches PromMin and MaxMin with one decimal; any other
                    // name with "min" that reaches this point is formatted the same way.
                    col.DisplayFormat.FormatType = DevExpress.Utils.FormatType.Numeric;
                    col.DisplayFormat.FormatString = "N1";
                }
            }

            // Las claves internas no se muestran: el nombre ya esta.
            var colPlat = _view.Columns.ColumnByFieldName("IdPlataforma");
            if (colPlat != null) colPlat.Visible = false;
            // IdMesero and IdTienda are hidden but stay in the data: BtnImprimirMesero reads them
            // from the selected rows, and AgregarColumnasPropina matched the tips by them.
            foreach (var id in new[] { "IdMesero", "IdTienda" })
            {
                var col = _view.Columns.ColumnByFieldName(id);
                if (col != null) col.Visible = false;
            }

            // Con una sola tienda la columna no aporta, salvo en mesas y zonas.
            var tienda = _view.Columns.ColumnByFieldName("Tienda");
            // Mesa and zona reports show the store whenever there is a store column; the others
            // show it only with more than one store in the result.
            if (tienda != null) tienda.Visible = hayTienda && (tipo == TipoMesa || tipo == TipoZona ||
                                                               TiendasDistintas(dt) > 1);

            // En el mapa de calor el mesero queda fijo a la izquierda.
            if (EsCalor(tipo))
            {
                var colMesero = _view.Columns.ColumnByFieldName("Mesero");
                if (colMesero != null) colMesero.Fixed = FixedStyle.Left;
            }

            // Runs after the id columns are hidden, because AplicarPie gives hidden columns no
            // footer.
            AplicarPie();
            _view.OptionsView.BestFitMaxRowCount = 300;
            _view.BestFitColumns();
            foreach (GridColumn col in _view.Columns)
                if (col.Visible && col.Width < 80) col.Width = 80;
        }

        /// <summary>
        /// Subtotal al pie por columna monetaria/entera y su promedio en las razones.
        ///
        /// <para>El promedio va por RATIO (suma de la parte / suma del divisor), nunca promediando el
        /// ratio de cada renglón.</para>
        /// </summary>
        private void AplicarPie()
        {
            foreach (GridColumn col in _view.Columns)
            {
                col.Summary.Clear();
                if (!col.Visible) continue;
                var c = col.FieldName;
                // The footer reuses the column's own display format; a column without one falls
                // back to N0.
                var fmt = string.IsNullOrEmpty(col.DisplayFormat.FormatString)
                    ? "{0:N0}" : "{0:" + col.DisplayFormat.FormatString + "}";

                // A column is summed when it is in SeSuman, when it is a decimal column of a heat
                // matrix (TotalMesero or TotalFila present) other than Tienda and Mesero, or when
                // it is a tip-per-form column. Otherwise the ratios in SeDerivan get a custom
                // footer from View_CustomSummaryCalculate, MaxMin shows its maximum, and any other
                // column gets no footer.
                bool suma = SeSuman.Contains(c) ||
                            (col.ColumnType == typeof(decimal) && c != "Tienda" && c != "Mesero" &&
                             (_view.Columns.ColumnByFieldName("TotalMesero") != null ||
                              _view.Columns.ColumnByFieldName("TotalFila") != null)) ||
                            c.StartsWith(PrefijoPropinaForma, StringComparison.Ordinal);
                if (suma)
                    col.Summary.Add(DevExpress.Data.SummaryItemType.Sum, c, fmt);
                else if (SeDerivan.Contains(c))
                    col.Summary.Add(DevExpress.Data.SummaryItemType.Custom, c, fmt);
                else if (c.Equals("MaxMin", StringComparison.OrdinalIgnoreCase))
                    col.Summary.Add(DevExpress.Data.SummaryItemType.Max, c, fmt);
            }
        }

        /// <summary>
        /// Los ratios del pie se DERIVAN de los mismos renglones visibles (filtro que tenga el
        /// usuario), así el pie nunca contradice la tabla.
        /// </summary>
        private void View_CustomSummaryCalculate(object sender, CustomSummaryEventArgs e)
        {
            // A zero divisor gives null, which leaves the footer cell empty instead of showing 0.
            static decimal? Cociente(decimal num, decimal den) => den == 0m ? null : num / den;

            // Only the final pass is used; the value is computed from the visible rows in one go,
            // not accumulated row by row.
            if (e.SummaryProcess != DevExpress.Data.CustomSummaryProcess.Finalize) return;
            // Example for Promedio: rows with Total 1000 over 10 comandas and 200 over 1 give 1200
            // / 11 = 109.09, not the 150 that averaging 100 and 200 would give. For PromMin, 10
            // minutes over 4 preparations and 20 over 1 give (40 + 20) / 5 = 12.
            if (e.Item is not GridColumnSummaryItem item) return;

            // Los comensales se llaman "Comensales" o "Personas" segun el reporte.
            var quePersonas = _view.Columns.ColumnByFieldName("Comensales") != null ? "Comensales" : "Personas";

            // PromMin se pondera por las veces preparado.
            e.TotalValue = (item.FieldName) switch
            {
                "Promedio"           => Cociente(SumaVisible("Total"), SumaVisible("Comandas")),
                "TicketPorComensal"  => Cociente(SumaVisible("Total"), SumaVisible(quePersonas)),
                "ComensalesPorCuenta"=> Cociente(SumaVisible("Comensales"), SumaVisible("Comandas")),
                "PromMin"            => Cociente(SumaVisible("PromMin", ponderaPor: "Veces"), SumaVisible("Veces")),
                _ => null,
            };
        }

        /// <summary>Suma de una columna sobre los renglones VISIBLES. Con ponderaPor, suma ponderada.
        /// DBNull y null cuentan como cero.</summary>
        private decimal SumaVisible(string campo, string? ponderaPor = null)
        {
            // A column absent from the current report adds 0, so a ratio whose divisor is missing
            // ends up null through Cociente.
            if (_view.Columns.ColumnByFieldName(campo) == null) return 0m;
            decimal s = 0m;
            // Handles 0 to DataRowCount - 1 are the data rows the view shows now, after any filter
            // the user has applied.
            for (int i = 0; i < _view.DataRowCount; i++)
            {
                var v = _view.GetRowCellValue(i, campo);
                if (v == null || v == DBNull.Value) continue;
                var x = Convert.ToDecimal(v, CultureInfo.InvariantCulture);
                if (ponderaPor != null)
                {
                    var pv = _view.GetRowCellValue(i, ponderaPor);
                    // With ponderaPor, each value is multiplied by that column in the same row; a
                    // missing weight counts as 0, so that row adds nothing.
                    x *= pv == null || pv == DBNull.Value ? 0m : Convert.ToDecimal(pv, CultureInfo.InvariantCulture);
                }
                s += x;
            }
            return s;
        }

        /// <summary>Tiendas distintas en el resultado (0: el resultado no trae tienda).</summary>
        private static int TiendasDistintas(DataTable dt)
        {
            if (!dt.Columns.Contains("Tienda")) return 0;
            var set = new System.Collections.Generic.HashSet<string>(StringComparer.Ordinal);
            // A null or DBNull store name counts as one empty name.
            foreach (DataRow row in dt.Rows) set.Add(row["Tienda"]?.ToString() ?? "");
            return set.Count;
        }

        /// <summary>
        /// El pie: cuantos renglones y el total del reporte; en ventas por mesero la propina y en
        /// plataformas la comision estimada. Los tiempos de cocina solo cuentan renglones.
        /// </summary>
        private void PintarTotal(int tipo, DataTable dt)
        {
            var filas = dt.Rows.Count.ToString("N0", CultureInfo.InvariantCulture);
            // Kitchen times carry no money total, so the label stops at the row count.
            if (tipo == TipoTiempos)
            {
                _lblTotal.Text = $"{filas} renglón(es) con tiempo de cocina medido.";
                return;
            }

            // For the article and group reports Importe is summed, for the mesero heat maps
            // TotalMesero, and Total for the rest; a result without that column reads TOTAL:
            // $0.00.
            var total = 0m;
            // Los desgloses por articulo o grupo suman el Importe; el mapa de calor, el total del mesero.
            var columExcepcion = (tipo is TipoArticulos or TipoCategoria or TipoFamilia or TipoSubfamilia
                                   or TipoMeseroArticulo) ? "Importe" : EsCalor(tipo) ? "TotalMesero" : "Total";
            if (dt.Columns.Contains(columExcepcion))
            {
                foreach (DataRow row in dt.Rows)
                {
                    if (row[columExcepcion] == DBNull.Value) continue;
                    total += Convert.ToDecimal(row[columExcepcion], CultureInfo.InvariantCulture);
                }
            }

            var texto = $"{filas} registros · TOTAL: {total.ToString(FormatoImporte, CultureInfo.InvariantCulture)}";

            // The tip total appears only when AgregarPropinas added the Propina column; when the
            // tip query failed the label says so, and when the base has no payments neither text
            // appears.
            if (tipo == TipoMesero && dt.Columns.Contains("Propina"))
            {
                decimal propina = 0m;
                foreach (DataRow row in dt.Rows)
                {
                    if (row["Propina"] == DBNull.Value) continue;
                    propina += Convert.ToDecimal(row["Propina"], CultureInfo.InvariantCulture);
                }
                texto += " · PROPINA: " + propina.ToString(FormatoImporte, CultureInfo.InvariantCulture) +
                         " (la de un cobro con varias formas de pago se reparte entre ellas)";
            }
            else if (tipo == TipoMesero && _propinaNoLeida)
            {
                texto += " · PROPINA: NO SE PUDO LEER (vuelva a consultar)";
            }

            // The commission column exists only when the configuration shows the estimate, so its
            // total is added only then.
            if (tipo == TipoPlataforma && dt.Columns.Contains("ComisionEstimada"))
            {
                decimal comision = 0m;
                foreach (DataRow row in dt.Rows)
                {
                    if (row["ComisionEstimada"] == DBNull.Value) continue;
                    comision += Convert.ToDecimal(row["ComisionEstimada"], CultureInfo.InvariantCulture);
                }
                texto += " · Comisión ESTIMADA: " + comision.ToString(FormatoImporte, CultureInfo.InvariantCulture) +
                         " (con el % del catálogo; la real la dice la liquidación de cada plataforma)";
            }

            _lblTotal.Text = texto;
        }

        // ============================================================
        //  ESTADO VACIO: si aun no hubo consulta, o si no hay renglones,
        //  un aviso al centro en lugar del grid en blanco.
        // ============================================================
        private void View_CustomDrawEmptyForeground(object sender, DevExpress.XtraGrid.Views.Base.CustomDrawEventArgs e)
        {
            // Drawn only when the view has no rows: before the first query or after Vaciar it
            // shows Aviso, after a query that returned nothing it shows the "no comandas" text.
            if (_view.DataRowCount > 0) return;

            var mensaje = _yaConsulto
                ? "No hay comandas con esos filtros."
                : Aviso;

            using var pincel = new SolidBrush(Paleta.TextoSecundario);
            using var fmt = new StringFormat
            {
                Alignment = StringAlignment.Center,
                LineAlignment = StringAlignment.Center,
            };
            // A 48-pixel band starting 24 pixels below the top of the empty area; the text is
            // centered in it both ways.
            var rect = new Rectangle(e.Bounds.X, e.Bounds.Y + 24, e.Bounds.Width,
                                     48);
            e.Graphics.DrawString(mensaje, Tipo.Cuerpo, pincel, rect, fmt);
        }

        /// <summary>
        /// Exports the grid to an .xlsx file chosen by the user; an empty view stops with a message
        /// before the save dialog, and cancelling the dialog does nothing.
        /// </summary>
        private void BtnExportar_Click(object sender, EventArgs e)
        {
            if (_view.DataRowCount == 0)
            {
                XtraMessageBox.Show(this,
                    "No hay renglones que exportar: primero presione Consultar.",
                    "Exportar", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            using var dlg = new SaveFileDialog
            {
                Filter = "Excel (*.xlsx)|*.xlsx",
                FileName = "ReporteRestaurante.xlsx",
            };
            if (dlg.ShowDialog(this) != DialogResult.OK) return;

            try
            {
                // An exception while writing the file is logged and shown, and the window stays
                // open.
                _grid.ExportToXlsx(dlg.FileName);
                XtraMessageBox.Show(this, "Exportado.", "Exportar", MessageBoxButtons.OK,
                    MessageBoxIcon.Information);
            }
            catch (Exception ex)
            {
                ErroresUi.Registrar("ReportesRestauranteFrm.Exportar", ex);
                XtraMessageBox.Show(this, "No se pudo exportar: " + ex.Message, "Exportar",
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null) components.Dispose();
            base.Dispose(disposing);
        }

        /// <summary>
        /// Designer layout. The _cmbTipo items follow the Tipo numbers and the _cmbMedida items the
        /// MedidaCalor order, and both are read by index. Controls are added grid, label, panel, so
        /// the top panel and bottom label dock before the Fill grid takes what is left. MultiSelect
        /// allows printing several meseros at once, ShowFooter shows what AplicarPie sets,
        /// KeyPreview lets the form catch F5, and the two view events draw the empty message and
        /// the derived footer ratios.
        /// </summary>
        private void InitializeComponent()
        {
            pnlOpciones = new System.Windows.Forms.FlowLayoutPanel();
            lblTipo = new DevExpress.XtraEditors.LabelControl();
            _cmbTipo = new DevExpress.XtraEditors.ComboBoxEdit();
            lblMedida = new DevExpress.XtraEditors.LabelControl();
            _cmbMedida = new DevExpress.XtraEditors.ComboBoxEdit();
            btnExportar = new DevExpress.XtraEditors.SimpleButton();
            btnImprimirMesero = new DevExpress.XtraEditors.SimpleButton();
            chkPorCategoria = new DevExpress.XtraEditors.CheckEdit();
            chkPorArticulo = new DevExpress.XtraEditors.CheckEdit();
            lblPregunta = new DevExpress.XtraEditors.LabelControl();
            _grid = new DevExpress.XtraGrid.GridControl();
            _view = new DevExpress.XtraGrid.Views.Grid.GridView();
            _lblTotal = new DevExpress.XtraEditors.LabelControl();
            ((System.ComponentModel.ISupportInitialize)(_cmbTipo.Properties)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(_cmbMedida.Properties)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(chkPorCategoria.Properties)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(chkPorArticulo.Properties)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(_grid)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(_view)).BeginInit();
            pnlOpciones.SuspendLayout();
            SuspendLayout();
            // 
            // pnlOpciones
            // 
            pnlOpciones.AutoSize = true;
            pnlOpciones.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            pnlOpciones.Controls.Add(lblTipo);
            pnlOpciones.Controls.Add(_cmbTipo);
            pnlOpciones.Controls.Add(lblMedida);
            pnlOpciones.Controls.Add(_cmbMedida);
            pnlOpciones.Controls.Add(btnExportar);
            pnlOpciones.Controls.Add(btnImprimirMesero);
            pnlOpciones.Controls.Add(chkPorCategoria);
            pnlOpciones.Controls.Add(chkPorArticulo);
            pnlOpciones.Controls.Add(lblPregunta);
            pnlOpciones.Dock = System.Windows.Forms.DockStyle.Top;
            pnlOpciones.Location = new System.Drawing.Point(0, 0);
            pnlOpciones.Name = "pnlOpciones";
            pnlOpciones.Padding = new System.Windows.Forms.Padding(6, 2, 6, 2);
            pnlOpciones.Size = new System.Drawing.Size(960, 36);
            pnlOpciones.TabIndex = 1;
            // 
            // lblTipo
            // 
            lblTipo.Location = new System.Drawing.Point(9, 13);
            lblTipo.Margin = new System.Windows.Forms.Padding(3, 8, 3, 3);
            lblTipo.Name = "lblTipo";
            lblTipo.Size = new System.Drawing.Size(42, 13);
            lblTipo.TabIndex = 0;
            lblTipo.Text = "Reporte:";
            // 
            // _cmbTipo
            // 
            _cmbTipo.EditValue = "Ventas por mesero";
            _cmbTipo.Location = new System.Drawing.Point(57, 10);
            _cmbTipo.Margin = new System.Windows.Forms.Padding(3, 5, 12, 4);
            _cmbTipo.Name = "_cmbTipo";
            _cmbTipo.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] { new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo) });
            _cmbTipo.Properties.Items.AddRange(new object[] { "Ventas por mesero", "Ventas por mesa", "Ventas por zona", "Artículos vendidos", "Tiempo promedio cocina", "Ventas por plataforma", "Artículos por categoría", "Artículos por familia", "Artículos por subfamilia", "Ventas por fecha (comensales y mesas)", "Comensales por mesa", "Mapa de calor: mesero × categoría", "Mapa de calor: mesero × familia", "Mapa de calor: mesero × subfamilia", "Mapa de calor: mesero × artículo", "Ventas por mesero y artículo", "Mapa de calor: zona × hora", "Mapa de calor: mesa × hora", "Mapa de calor: zona × día de la semana", "Mapa de calor: mesa × día de la semana", "Mapa de calor: zona × categoría", "Mapa de calor: mesa × categoría", "Mapa de calor: plano de mesas" });
            _cmbTipo.Properties.TextEditStyle = DevExpress.XtraEditors.Controls.TextEditStyles.DisableTextEditor;
            _cmbTipo.Size = new System.Drawing.Size(280, 20);
            _cmbTipo.TabIndex = 1;
            _cmbTipo.SelectedIndexChanged += CmbTipo_SelectedIndexChanged;
            // 
            // lblMedida
            // 
            lblMedida.Location = new System.Drawing.Point(352, 13);
            lblMedida.Margin = new System.Windows.Forms.Padding(3, 8, 3, 3);
            lblMedida.Name = "lblMedida";
            lblMedida.Size = new System.Drawing.Size(40, 13);
            lblMedida.TabIndex = 7;
            lblMedida.Text = "Medida:";
            lblMedida.Visible = false;
            // 
            // _cmbMedida
            // 
            _cmbMedida.EditValue = "Venta";
            _cmbMedida.Location = new System.Drawing.Point(398, 10);
            _cmbMedida.Margin = new System.Windows.Forms.Padding(3, 5, 12, 4);
            _cmbMedida.Name = "_cmbMedida";
            _cmbMedida.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] { new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo) });
            _cmbMedida.Properties.Items.AddRange(new object[] { "Venta", "Comensales", "Cuentas" });
            _cmbMedida.Properties.TextEditStyle = DevExpress.XtraEditors.Controls.TextEditStyles.DisableTextEditor;
            _cmbMedida.Size = new System.Drawing.Size(120, 20);
            _cmbMedida.TabIndex = 8;
            _cmbMedida.Visible = false;
            _cmbMedida.SelectedIndexChanged += CmbMedida_SelectedIndexChanged;
            // 
            // btnExportar
            // 
            btnExportar.Location = new System.Drawing.Point(352, 7);
            btnExportar.Margin = new System.Windows.Forms.Padding(3, 3, 3, 3);
            btnExportar.Name = "btnExportar";
            btnExportar.Size = new System.Drawing.Size(120, 26);
            btnExportar.TabIndex = 2;
            btnExportar.Text = "Exportar a Excel";
            btnExportar.Click += BtnExportar_Click;
            // 
            // btnImprimirMesero
            // 
            btnImprimirMesero.Location = new System.Drawing.Point(478, 7);
            btnImprimirMesero.Margin = new System.Windows.Forms.Padding(3, 3, 3, 3);
            btnImprimirMesero.Name = "btnImprimirMesero";
            btnImprimirMesero.Size = new System.Drawing.Size(190, 26);
            btnImprimirMesero.TabIndex = 3;
            btnImprimirMesero.Text = "Imprimir reporte del mesero";
            btnImprimirMesero.Click += BtnImprimirMesero_Click;
            // 
            // chkPorCategoria
            // 
            chkPorCategoria.EditValue = true;
            chkPorCategoria.Location = new System.Drawing.Point(680, 10);
            chkPorCategoria.Margin = new System.Windows.Forms.Padding(9, 6, 3, 3);
            chkPorCategoria.Name = "chkPorCategoria";
            chkPorCategoria.Properties.Caption = "Por categoría";
            chkPorCategoria.Size = new System.Drawing.Size(100, 20);
            chkPorCategoria.TabIndex = 4;
            // 
            // chkPorArticulo
            // 
            chkPorArticulo.EditValue = false;
            chkPorArticulo.Location = new System.Drawing.Point(786, 10);
            chkPorArticulo.Margin = new System.Windows.Forms.Padding(3, 6, 3, 3);
            chkPorArticulo.Name = "chkPorArticulo";
            chkPorArticulo.Properties.Caption = "Por artículo";
            chkPorArticulo.Size = new System.Drawing.Size(100, 20);
            chkPorArticulo.TabIndex = 5;
            // 
            // lblPregunta
            // 
            lblPregunta.Location = new System.Drawing.Point(901, 13);
            lblPregunta.Margin = new System.Windows.Forms.Padding(12, 8, 3, 3);
            lblPregunta.Name = "lblPregunta";
            lblPregunta.Size = new System.Drawing.Size(380, 13);
            lblPregunta.TabIndex = 6;
            lblPregunta.Text = "Cuánto vendió cada mesero y su ticket por comensal.";
            // 
            // _grid
            // 
            _grid.Dock = System.Windows.Forms.DockStyle.Fill;
            _grid.Location = new System.Drawing.Point(0, 36);
            _grid.MainView = _view;
            _grid.Name = "_grid";
            _grid.Size = new System.Drawing.Size(960, 522);
            _grid.TabIndex = 2;
            _grid.ViewCollection.AddRange(new DevExpress.XtraGrid.Views.Base.BaseView[] { _view });
            // 
            // _view
            // 
            _view.GridControl = _grid;
            _view.Name = "_view";
            _view.OptionsBehavior.Editable = false;
            _view.OptionsSelection.MultiSelect = true;
            _view.OptionsView.ColumnAutoWidth = false;
            _view.OptionsView.ShowGroupPanel = false;
            _view.OptionsView.ShowFooter = true;
            _view.CustomDrawEmptyForeground += View_CustomDrawEmptyForeground;
            _view.CustomSummaryCalculate += View_CustomSummaryCalculate;
            // 
            // _lblTotal
            // 
            _lblTotal.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.Vertical;
            _lblTotal.Dock = System.Windows.Forms.DockStyle.Bottom;
            _lblTotal.Location = new System.Drawing.Point(0, 558);
            _lblTotal.Name = "_lblTotal";
            _lblTotal.Padding = new System.Windows.Forms.Padding(16, 8, 12, 10);
            _lblTotal.Size = new System.Drawing.Size(960, 42);
            _lblTotal.TabIndex = 3;
            _lblTotal.Text = Aviso;
            // 
            // Ventana
            // 
            ClientSize = new System.Drawing.Size(960, 600);
            Controls.Add(_grid);
            Controls.Add(_lblTotal);
            Controls.Add(pnlOpciones);
            KeyPreview = true;
            Name = "ReportesRestauranteFrm";
            StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            Text = "Reportes · Restaurante";
            WindowState = System.Windows.Forms.FormWindowState.Maximized;
            Load += ReportesRestauranteFrm_Load;
            KeyDown += ReportesRestauranteFrm_KeyDown;
            ((System.ComponentModel.ISupportInitialize)(_cmbTipo.Properties)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(_cmbMedida.Properties)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(chkPorCategoria.Properties)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(chkPorArticulo.Properties)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(_grid)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(_view)).EndInit();
            pnlOpciones.ResumeLayout(false);
            pnlOpciones.PerformLayout();
            ResumeLayout(false);
            PerformLayout();
        }

        // Los titulos de las columnas que no se explican solas.
        private static readonly Dictionary<string, string> Titulos =
            new(StringComparer.OrdinalIgnoreCase)
            {
                ["Personas"] = "Comensales",
                ["Promedio"] = "Ticket promedio",
                ["PromMin"] = "Minutos promedio",
                ["MaxMin"] = "Minutos máximo",
                ["Veces"] = "Veces preparado",
                ["Categoria"] = "Categoría",
                ["Articulo"] = "Artículo",
                ["PiezasEnCombos"] = PresentacionColumna.Titulo("PiezasEnCombos"),
                ["TotalPiezas"]    = PresentacionColumna.Titulo("TotalPiezas"),
            };

        /// <summary>Columnas que se suman al pie.</summary>
        private static readonly System.Collections.Generic.HashSet<string> SeSuman =
            new(StringComparer.OrdinalIgnoreCase)
            { "Comandas","Personas","Comensales","Total","Importe","Cantidad","ComisionEstimada","Veces","Otros","TotalMesero","Propina","VentaMasPropina","PiezasEnCombos" };

        /// <summary>Razones que se derivan al pie de los renglones visibles.</summary>
        private static readonly System.Collections.Generic.HashSet<string> SeDerivan =
            new(StringComparer.OrdinalIgnoreCase) { "Promedio","TicketPorComensal","ComensalesPorCuenta","PromMin" };
    }
}
