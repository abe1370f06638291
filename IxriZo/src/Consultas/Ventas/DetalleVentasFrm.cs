/*
 * Shows sales line items for a date range in a read-only grid, narrowed by store, register,
 * cashier, seller, category, family, subfamily and client. A constructor fixes the default range,
 * Load puts it in the date editors, fills the filter lists and links stores to registers and
 * families to subfamilies. Consultar reads the editors, opens one connection, resolves the sales
 * and article tables, builds filter text for the columns that exist, runs the SQL from
 * DetalleVentasSql.Armar with the two dates as parameters, then binds and formats the grid.
 */
using Microsoft.Data.SqlClient;
using IxriZo.Configuracion;
using IxriZo.Helpers;
using IxriZo.Reportes;
using System;
using System.Data;
using System.Windows.Forms;
using DevExpress.XtraGrid.Columns;
using DevExpress.XtraEditors;

namespace IxriZo.Consultas.Ventas
{
    /// <summary>Artículos (líneas de venta) por día del período, con filtros.</summary>
    public partial class DetalleVentasFrm : DevExpress.XtraEditors.XtraForm
    {
        private readonly DateTime _fechaInicio;
        private readonly DateTime _fechaFin;
        private DevExpress.XtraEditors.LookUpEdit lkpCliente;

        public DetalleVentasFrm()
        {
            InitializeComponent();
            ConsultaVistasLayoutHelper.Attach(this);
            DateTime hoy = HorarioSistema.Ahora().Date;
            // Default range runs from the first of the current month to today: on day 17 it covers
            // days 1 through 17.
            _fechaInicio = new DateTime(hoy.Year, hoy.Month, 1);
            _fechaFin = hoy;
            Text = "Artículos por día (período actual)";
        }

        public DetalleVentasFrm(DateTime fechaInicio, DateTime fechaFin)
        {
            InitializeComponent();
            ConsultaVistasLayoutHelper.Attach(this);
            // Time of day is dropped so both ends are whole days.
            _fechaInicio = fechaInicio.Date;
            _fechaFin = fechaFin.Date;
            Text = "Artículos por período";
        }

        private void DetalleVentasFrm_Load(object sender, EventArgs e)
        {
            dtDesde.EditValue = _fechaInicio;
            dtHasta.EditValue = _fechaFin;

            // Filtro Cliente: LookUpEdit añadido al panel de acciones.
            if (lkpCliente == null)
            {
                lkpCliente = new DevExpress.XtraEditors.LookUpEdit { Size = new System.Drawing.Size(240, 20) };
                panelFiltros.Controls.Add(UiReflujo.Campo("Cliente:", lkpCliente, 240, 52, 26));
            }
            ReporteFiltros.CargarClientes(lkpCliente);

            ReporteFiltros.CargarTiendas(cboTiendas);
            // Registers and subfamilies start with no parent ids; the handlers below reload them
            // with the checked stores or families.
            ReporteFiltros.CargarCajas(cboCajas, Array.Empty<int>());
            ReporteFiltros.CargarCajeros(cboCajeros);
            ReporteFiltros.CargarVendedores(cboVendedores);
            ReporteFiltros.CargarCategorias(cboCategorias);
            ReporteFiltros.CargarFamilias(cboFamilias);
            ReporteFiltros.CargarSubfamilias(cboSubfamilias, Array.Empty<int>());

            // Attached after the initial fills, so each later change of checked stores or families
            // reloads the dependent list.
            cboTiendas.EditValueChanged += (_, __) => ReporteFiltros.CargarCajas(cboCajas, ReporteFiltros.Seleccionados(cboTiendas));
            cboFamilias.EditValueChanged += (_, __) => ReporteFiltros.CargarSubfamilias(cboSubfamilias, ReporteFiltros.Seleccionados(cboFamilias));
        }

        private void btnConsultar_Click(object sender, EventArgs e) => CargarDatos();

        private void CargarDatos()
        {
            // An empty editor (EditValue not a DateTime) falls back to the range fixed in the
            // constructor.
            DateTime fechaInicio = dtDesde.EditValue is DateTime d ? d.Date : _fechaInicio;
            DateTime fechaFin = dtHasta.EditValue is DateTime h ? h.Date : _fechaFin;
            var dt = new DataTable("ArticulosPeriodo");

            // The one connection serves the schema lookup, every column check and the query, and
            // is disposed when the method returns.
            using var cnn = SqlConnectionFactory.OpenNew();
            var esquema = DetalleVentasSql.Resolver(cnn);
            string vta = esquema.TablaVentas;
            string art = esquema.TablaArticulos;

            // A fragment is added only when ColumnaExiste finds its column in the resolved table,
            // otherwise it contributes an empty string; the cashier filter on v.[IdUsuario] is
            // added with no check.
            string filtros =
                (ColumnaExiste(cnn, vta, "IdTienda")     ? ReporteFiltros.FiltroTiendaCandado("v.[IdTienda]", cboTiendas)                               : "") +
                (ColumnaExiste(cnn, vta, "IdCaja")       ? ReporteFiltros.InClause("v.[IdCaja]", ReporteFiltros.Seleccionados(cboCajas))        : "") +
                ReporteFiltros.InClause("v.[IdUsuario]", ReporteFiltros.Seleccionados(cboCajeros)) +
                (ColumnaExiste(cnn, vta, "IdVendedor")   ? ReporteFiltros.InClause("v.[IdVendedor]", ReporteFiltros.Seleccionados(cboVendedores)) : "") +
                (ColumnaExiste(cnn, art, "IdCategoria")  ? ReporteFiltros.InClause("a.[IdCategoria]", ReporteFiltros.Seleccionados(cboCategorias)) : "") +
                (ColumnaExiste(cnn, art, "IdFamilia")    ? ReporteFiltros.InClause("a.[IdFamilia]", ReporteFiltros.Seleccionados(cboFamilias))   : "") +
                (ColumnaExiste(cnn, art, "IdSubfamilia") ? ReporteFiltros.InClause("a.[IdSubfamilia]", ReporteFiltros.Seleccionados(cboSubfamilias)): "") +
                (ColumnaExiste(cnn, vta, "IdCliente") ? ReporteFiltros.FiltroCliente("v.[IdCliente]", lkpCliente) : "");

            // The flag needs a non-legacy detail and a true result from UsarVista; it chooses the
            // SQL and how the two piece columns are set up.
            bool regularizado = !esquema.DetalleLegacy && PiezasVendidasSql.UsarVista(cnn);
            string sql = DetalleVentasSql.Armar(esquema, filtros, regularizado);

            using var cmd = new SqlCommand(sql, cnn);
            // Dates go in as parameters; only the filter text is spliced into the statement.
            cmd.Parameters.AddWithValue("@FechaInicio", fechaInicio);
            cmd.Parameters.AddWithValue("@FechaFin", fechaFin);

            using var da = new SqlDataAdapter(cmd);
            da.Fill(dt);

            gridControl1.DataSource = dt;
            foreach (string campoCant in new[] { "PiezasEnCombos", "TotalPiezas" })
                GridViewHelper.ColumnaDePiezas(gridView1.Columns[campoCant], regularizado, titular: true);
            gridView1.BestFitColumns();
            GridViewHelper.AplicarTodasMejoras(gridView1);
            // Columns[name] gives null for a column the query did not return, so each lookup here
            // is guarded.
            if (gridView1.Columns["id"] != null) gridView1.Columns["id"].Visible = false;
            // Nivel de precio: encabezado corto "Nivel".
            var colNivel = gridView1.Columns["NivelPrecio"];
            if (colNivel != null) colNivel.Caption = "Nivel";
            if (gridView1.Columns["MontoTotal"] != null)
            {
                gridView1.Columns["MontoTotal"].DisplayFormat.FormatType = DevExpress.Utils.FormatType.Numeric;
                gridView1.Columns["MontoTotal"].DisplayFormat.FormatString = "N2";
            }
            // Quantities show four decimals, unlike the two used for MontoTotal.
            foreach (string col in new[] { "CantidadVendida", "Factor", "CantidadUnidadEntrada", "CantidadAuxiliar", "PiezasEnCombos", "TotalPiezas" })
            {
                if (null != gridView1.Columns[col])
                {
                    gridView1.Columns[col].DisplayFormat.FormatType = DevExpress.Utils.FormatType.Numeric;
                    gridView1.Columns[col].DisplayFormat.FormatString = "N4";
                }
            }
        }

        private static bool ColumnaExiste(SqlConnection cnn, string tabla, string columna)
        {
            // COL_LENGTH yields NULL when the table or column is absent, mapped to 0; each call is
            // one round trip, up to seven per query.
            using var c = new SqlCommand("SELECT CASE WHEN COL_LENGTH(@Tabla, @Columna) IS NULL THEN 0 ELSE 1 END", cnn);
            c.Parameters.AddWithValue("@Tabla", "dbo." + tabla);
            c.Parameters.AddWithValue("@Columna", columna);
            // A null scalar is treated as 0, so the column counts as missing.
            return Convert.ToInt32(c.ExecuteScalar() ?? 0) == 1;
        }
    }
}
