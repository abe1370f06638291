/*
 * Shows, per cash register with an open shift, what has come in and out and how much cash should
 * be in it. A store filter built in the constructor feeds CargarDatos, which probes the database
 * schema with ColExiste and assembles one SQL query from whichever columns exist. The query takes
 * the latest open cut per register or per store and unions rows for sales by payment form, opening
 * float, cash movements and a computed cash total. When cuts record the register,
 * AgregarCobrosDelCorte then fills in the cash total and sales rows from CajaService. The result
 * is re-sorted in memory and bound to the grid.
 */
using System;
using System.Data;
using System.Windows.Forms;
using DevExpress.XtraEditors;
using DevExpress.XtraReports.UI;
using Microsoft.Data.SqlClient;
using IxriZo.Franquicias;
using IxriZo.Helpers;
using IxriZo.Reportes;

namespace IxriZo.Consultas.Ventas
{
    public partial class CorteCajaFrm : DevExpress.XtraEditors.XtraForm
    {
        /// <summary>
        /// Built in code by ConstruirFiltro, not by the designer; its value is the selected store
        /// id, with 0 meaning all stores.
        /// </summary>
        private DevExpress.XtraEditors.LookUpEdit _lkpTienda;
        /// <summary>
        /// True while CargarTiendas refills the combo, so that EditValueChanged does not trigger a
        /// data reload mid-fill.
        /// </summary>
        private bool _cargando;

        /// <summary>
        /// The designer wires Load to CorteCajaFrm_Load, so the first data load happens after this
        /// constructor has built the filter and filled the store list.
        /// </summary>
        public CorteCajaFrm()
        {
            InitializeComponent();
            // The form's window title is replaced here, after the designer has set its own text.
            ConsultaVistasLayoutHelper.Attach(this);

            this.Text = "Total en Cajas (corte abierto)";
            // Filtro por tienda arriba de la rejilla.
            ConstruirFiltro();
        }

        /// <summary>
        /// Runs once when the form is shown; later reloads come from the Actualizar button or a
        /// store change.
        /// </summary>
        private void CorteCajaFrm_Load(object sender, EventArgs e)
        {
            CargarDatos();
        }

        /// <summary>
        /// Fila de filtros sobre la rejilla: combo de tienda que acota la consulta
        /// de las cajas.
        /// </summary>
        private void ConstruirFiltro()
        {
            // The panel is added to the form after the fill-docked grid, so it is docked first and
            // takes the top 40 pixels while the grid fills what remains beneath it.
            var pnl = new DevExpress.XtraEditors.PanelControl { Dock = DockStyle.Top, Height = 40, BorderStyle = DevExpress.XtraEditors.Controls.BorderStyles.NoBorder };

            var lblT = new DevExpress.XtraEditors.LabelControl { Text = "Tienda:", Location = new System.Drawing.Point(10, 12), AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.None, Width = 45 };
            _lkpTienda = new DevExpress.XtraEditors.LookUpEdit { Location = new System.Drawing.Point(58, 9), Width = 280 };
            _lkpTienda.Properties.NullText = "(Todas las tiendas)";
            _lkpTienda.Properties.ShowHeader = false;
            _lkpTienda.Properties.Columns.Add(new DevExpress.XtraEditors.Controls.LookUpColumnInfo("Nombre", "Tienda"));
            _lkpTienda.Properties.ValueMember = "Id";
            _lkpTienda.Properties.DisplayMember = "Nombre";

            // Reruns the full query without changing the filter, so the totals can be refreshed on
            // demand.
            var btn = new DevExpress.XtraEditors.SimpleButton { Text = "Actualizar", Location = new System.Drawing.Point(348, 8), Width = 90 };
            btn.Click += (_, __) => CargarDatos();

            // The list is loaded before the change handler is attached, so setting its initial
            // value to 0 does not fire an extra load.
            CargarTiendas();
            _lkpTienda.EditValueChanged += (_, __) => { if (!_cargando) CargarDatos(); };

            pnl.Controls.Add(lblT);
            pnl.Controls.Add(_lkpTienda);
            pnl.Controls.Add(btn);
            this.Controls.Add(pnl);
        }

        /// <summary>
        /// Builds the combo's source with a fixed "all stores" row of Id 0 first, then the store
        /// rows, then trims it to the stores a franchisee may see. Any failure is only logged,
        /// leaving the combo unbound and showing its NullText.
        /// </summary>
        private void CargarTiendas()
        {
            try
            {
                _cargando = true;
                var dt = new DataTable();
                dt.Columns.Add("Id", typeof(int));
                dt.Columns.Add("Nombre", typeof(string));
                dt.Rows.Add(0, "(Todas las tiendas)");

                using (var cnn = SqlConnectionFactory.OpenNew("CargarTiendas"))
                {
                    // The display column is picked from Nombre, then Descripcion; if neither
                    // exists, only the "all" row is offered.
                    string colNombre = ColExiste(cnn, "Tiendas", "Nombre") ? "Nombre"
                        : ColExiste(cnn, "Tiendas", "Descripcion") ? "Descripcion" : null;
                    if (colNombre != null)
                    {
                        string whereAct = ColExiste(cnn, "Tiendas", "Activo") ? "WHERE ISNULL(Activo,1)=1" : "";
                        // ORDER BY 2 sorts by the name column. The Id 0 row stays on top because
                        // it was added to the table before these rows.
                        using (var cmd = new SqlCommand($"SELECT IdTienda AS Id, ISNULL([{colNombre}],'') AS Nombre FROM Tiendas {whereAct} ORDER BY 2", cnn))
                        using (var rd = cmd.ExecuteReader())
                            while (rd.Read())
                                dt.Rows.Add(Convert.ToInt32(rd["Id"]), rd["Nombre"]?.ToString() ?? "");
                    }

                    // Franquiciado: solo sus tiendas.
                    var alcance = FranquiciaReportGuard.AlcanceTiendas();
                    // Rows are walked from the end so RemoveAt does not shift rows not yet
                    // checked; the Id 0 row is always kept so "all" stays available.
                    if (alcance.Restringido)
                        for (int i = dt.Rows.Count - 1; i >= 0; i--)
                        {
                            int id = Convert.ToInt32(dt.Rows[i]["Id"]);
                            if (id != 0 && !alcance.Tiendas.Contains(id)) dt.Rows.RemoveAt(i);
                        }

                    _lkpTienda.Properties.DataSource = dt;
                    // Selects the "all stores" row; TiendaSeleccionada turns 0 into null.
                    _lkpTienda.EditValue = 0;
                }
            }
            catch (Exception ex)
            {
                AppLogger.Debug("[CorteCajaFrm] CargarTiendas: " + ex.Message);
            }
            finally { _cargando = false; }
        }

        /// <summary>Tienda elegida en el filtro, o null si es "Todas".</summary>
        private int? TiendaSeleccionada()
        {
            // An empty or DBNull value means no choice was made, which counts as all stores.
            if (_lkpTienda?.EditValue == null || _lkpTienda.EditValue == DBNull.Value) return null;
            // Only positive ids count as a store: EditValue 5 gives 5, while the "all" row's 0
            // gives null.
            return int.TryParse(_lkpTienda.EditValue.ToString(), out int id) && id > 0 ? (int?)id : null;
        }

        /// <summary>
        /// Builds and runs the register query in one connection. Every optional table or column is
        /// probed first, and each SQL fragment falls back to a literal so that all UNION branches
        /// keep the same nine columns in the same order. Two schema gaps stop the query with an
        /// information message. Any exception is shown in an error box, and the grid then keeps its
        /// previous data.
        /// </summary>
        private void CargarDatos()
        {
            // Shorthand for CajaService's SQL test of whether a payment form is flagged as cash,
            // applied to the given table alias.
            string ExprEfvo(string alias) => Cajas.FormasPagoFlags.ExprEsEfectivo(alias);
            try
            {
                using (var cnn = SqlConnectionFactory.OpenNew("CargarDatos"))
                {
                    // Sin la caja en las ventas no hay nada que agrupar, así que no se corre.
                    if (!ColExiste(cnn, "Ventas", "IdCaja"))
                    {
                        // The using block still closes the connection on this early return.
                        XtraMessageBox.Show(
                            "Esta consulta requiere que las ventas registren la caja (columna Ventas.IdCaja).",
                            "Total en Cajas", MessageBoxButtons.OK, MessageBoxIcon.Information);
                        return;
                    }

                    bool tieneTienda = ColExiste(cnn, "Ventas", "IdTienda");
                    // The register's key column is taken from the first of NumeroCaja, Numero or
                    // Clave that exists; it is cast to text so all three shapes fit one
                    // NVARCHAR(50) column.
                    string colNum = ColExiste(cnn, "Cajas", "NumeroCaja") ? "NumeroCaja"
                        : ColExiste(cnn, "Cajas", "Numero") ? "Numero"
                        : ColExiste(cnn, "Cajas", "Clave") ? "Clave" : null;
                    string colDesc = ColExiste(cnn, "Cajas", "Descripcion") ? "Descripcion"
                        : ColExiste(cnn, "Cajas", "Nombre") ? "Nombre" : null;
                    string colTienda = null;
                    if (ColExiste(cnn, "Tiendas", "Nombre")) colTienda = "Nombre";
                    else if (ColExiste(cnn, "Tiendas", "Descripcion")) colTienda = "Descripcion";

                    // Qué cajas están abiertas se lee de CorteCaja (la tabla del corte).
                    if (!ColExiste(cnn, "CorteCaja", "Estatus"))
                    {
                        XtraMessageBox.Show(
                            "No se encontró el esquema de cortes de caja (CorteCaja.Estatus).",
                            "Total en Cajas", MessageBoxButtons.OK, MessageBoxIcon.Information);
                        return;
                    }
                    // When Pagos has a Tipo column, only rows whose type is 'Pago' (or NULL, which
                    // counts as 'Pago') are summed as collections.
                    bool ventasTienePagos = ColExiste(cnn, "Pagos", "Tipo");
                    bool pagosTienenFecha = ColExiste(cnn, "Pagos", "Fecha");
                    bool ventasTieneHora  = ColExiste(cnn, "Ventas", "Hora");
                    bool corteTieneCaja   = ColExiste(cnn, "CorteCaja", "IdCaja");

                    // Each missing column becomes an empty-string literal, so the SELECT lists
                    // stay aligned across the union.
                    string colNumCaja   = colNum   != null ? $"ISNULL(CAST(c.[{colNum}] AS NVARCHAR(50)),'')"   : "''";
                    string colDescCaja  = colDesc  != null ? $"ISNULL(c.[{colDesc}],'')"   : "''";
                    string colTiendaV   = tieneTienda ? "v.IdTienda" : "0";
                    string colNomTienda = colTienda   != null ? $"ISNULL(t.[{colTienda}],'')" : "''";
                    // The sales branch joins stores through the sale, while every branch built
                    // from Abiertas joins through the open cut's store.
                    string joinTienda  = (tieneTienda  && colTienda != null) ? "LEFT JOIN Tiendas t ON t.IdTienda = v.IdTienda" : "";
                    string joinTiendaA = (colTienda != null) ? "LEFT JOIN Tiendas t ON t.IdTienda = a.IdTienda" : "";

                    string soloPagos   = ventasTienePagos ? " AND ISNULL(p.Tipo,'Pago') = 'Pago'" : "";
                    // When a store is chosen, the filter applies to the outer query's Tienda
                    // column, which covers every row type at once.
                    string whereTiendaF = TiendaSeleccionada().HasValue && tieneTienda ? " AND Tienda = @IdTienda" : "";
                    // With "all stores" chosen, the franchise guard supplies the outer store
                    // clause instead.
                    if (TiendaSeleccionada() == null) whereTiendaF = FranquiciaReportGuard.ClausulaTiendaIn("Tienda");
                    string filtroFecha = string.Empty;   // ventas desde la apertura
                    string filtroPago  = string.Empty;   // pagos desde la apertura
                    // Only one filter is used: a payment date is compared with the exact opening
                    // instant. Failing that, a sale's date and time are compared, so a sale on the
                    // opening day at 09:00 is left out when the shift opened at 10:30, while any
                    // later day counts. Failing that, sales from the opening date onward are
                    // counted.
                    if (pagosTienenFecha)
                        filtroPago = " AND p.Fecha >= a.Apertura";
                    else if (ventasTieneHora)
                        filtroFecha = " AND (v.Fecha > CAST(a.Apertura AS date) " +
                                      "OR (v.Fecha = CAST(a.Apertura AS date) " +
                                      "AND ISNULL(v.Hora, CAST('00:00:00' AS time)) >= CAST(a.Apertura AS time)))";
                    else
                        filtroFecha = " AND v.Fecha >= CAST(a.Apertura AS date)";

                    // When the cut stores the register, sales match on register; otherwise they
                    // match on store.
                    string joinKeyVentas  = corteTieneCaja ? "v.IdCaja = a.IdCaja" : (tieneTienda ? "v.IdTienda = a.IdTienda" : "v.IdCaja = a.IdCaja");
                    string colCorteCaja   = corteTieneCaja ? "cc.IdCaja" : "CAST(NULL AS INT)";
                    // When each cut belongs to one register, cash and sales rows are taken from
                    // CajaService afterwards instead of from this SQL.
                    bool fondoPorCaja     = corteTieneCaja;   // una caja = un corte: su fondo es de ella

                    // El turno abierto es el último corte abierto de cada caja (o de cada
                    // tienda si el corte no guarda la caja).
                    bool corteTieneFondo    = ColExiste(cnn, "CorteCaja", "FondoInicial");
                    // Tells whether the cut records the payment form in which the float was handed
                    // in.
                    bool corteTieneFondoPago = ColExiste(cnn, "CorteCaja", "IdFormaPagoFondo");
                    string colFondo = corteTieneFondo ? "ISNULL(cc.FondoInicial,0)" : "CAST(0 AS DECIMAL(18,2))";
                    // ROW_NUMBER restarts per register (or per store), ordered by newest cut id,
                    // so rn = 1 picks only the latest open cut of each.
                    string partitionTurno = corteTieneCaja ? "cc.IdTienda, cc.IdCaja" : "cc.IdTienda";
                    // Cuts without a register are excluded when the column exists, so that each
                    // partition is a real register.
                    string whereTurno = corteTieneCaja ? " AND cc.IdCaja IS NOT NULL" : "";
                    // CajaService supplies the opening instant of the shift, named Apertura, which
                    // every date filter below compares against.
                    string colAperturaTurno = Cajas.CajaService.ExprAperturaTurno("cc");

                    // Forma en la que entró el fondo, y si es efectivo: solo el fondo en
                    // efectivo suma al efectivo en caja.
                    string joinFondoPago = corteTieneFondoPago ? "LEFT JOIN FormasPago ff ON ff.IdFormaPago = cc.IdFormaPagoFondo" : string.Empty;
                    // A float without a form, or with a form that has no FormasPago row, is named
                    // "Efectivo" and counted as cash by colFondoEsEfectivo.
                    string colNomFondo  = corteTieneFondoPago ? "ISNULL(ff.Nombre, N'Efectivo')"
                                                              : "CAST(N'Efectivo' AS NVARCHAR(100))";

                    // Sin columna que lo indique, el fondo se da por efectivo.
                    string colFondoEsEfectivo = corteTieneFondoPago
                        ? "CASE WHEN cc.IdFormaPagoFondo IS NULL OR ff.IdFormaPago IS NULL THEN 1 " +
                          $"WHEN {ExprEfvo("ff")} THEN 1 ELSE 0 END"
                        : "1";

                    // Los movimientos de caja llevan el corte en su tabla nueva.
                    bool movimientosCajaNew = ColExiste(cnn, "movimientos_caja", "apertura_id")
                        && ColExiste(cnn, "movimientos_caja", "tipo_movimiento")
                        && ColExiste(cnn, "movimientos_caja", "monto");
                    // The legacy table is used only when the new table's columns are missing, so
                    // the new table always takes precedence.
                    bool movimientosCajaLegacy = !movimientosCajaNew
                        && ColExiste(cnn, "MovimientosCaja", "IdCaja")
                        && ColExiste(cnn, "MovimientosCaja", "Fecha")
                        && ColExiste(cnn, "MovimientosCaja", "Tipo")
                        && ColExiste(cnn, "MovimientosCaja", "Monto");
                    // Column names follow whichever table was chosen, so the same movement SQL
                    // works on either.
                    string colMovTipo  = movimientosCajaNew ? "mc.tipo_movimiento" : "mc.Tipo";
                    string colMovMonto = movimientosCajaNew ? "mc.monto" : "mc.Monto";
                    string colMovForma = movimientosCajaNew ? "mc.id_forma_pago" : "mc.IdFormaPago";
                    bool movTieneFormaPago = (movimientosCajaNew && ColExiste(cnn, "movimientos_caja", "id_forma_pago"))
                                          || (movimientosCajaLegacy && ColExiste(cnn, "MovimientosCaja", "IdFormaPago"));
                    // Movements without a form id, or whose id has no FormasPago row, are shown as
                    // "Sin forma".
                    string joinFormaMov    = movTieneFormaPago ? $"LEFT JOIN FormasPago fp2 ON fp2.IdFormaPago = {colMovForma}" : string.Empty;
                    string colFormaMovNom  = movTieneFormaPago ? "ISNULL(fp2.Nombre, N'Sin forma')" : "CAST(N'Sin forma' AS NVARCHAR(100))";

                    // Efectivo por la forma de pago del movimiento; si esa forma no tiene
                    // fila en formas de pago, por el motivo "Dev:<forma>".
                    string movTextoEfectivo = ColExiste(cnn, "movimientos_caja", "motivo")
                        ? "EXISTS (SELECT 1 FROM FormasPago fx2 " +
                          $"WHERE {ExprEfvo("fx2")} " +
                          "  AND (mc.motivo = N'Dev:' + fx2.Nombre OR mc.motivo LIKE N'Dev:' + fx2.Nombre + N' %'))"
                        : "1=0";
                    // New-table movements count as cash when their form is flagged as cash. If the
                    // id has no FormasPago row, which also holds for a NULL id since it matches
                    // nothing, the motivo must read "Dev:" plus a cash form's name, alone or
                    // followed by a space.
                    string movIdFormaPagoEsEfectivo = movTieneFormaPago
                        ? $"(EXISTS (SELECT 1 FROM FormasPago fx WHERE fx.IdFormaPago = mc.id_forma_pago AND {ExprEfvo("fx")})\n" +
                          $"                          OR (NOT EXISTS (SELECT 1 FROM FormasPago fy WHERE fy.IdFormaPago = mc.id_forma_pago) AND {movTextoEfectivo}))"
                        : movTextoEfectivo;
                    // Legacy movements with no form count as cash unless they are a "Dev:" entry
                    // that does not mention Efectivo; without a Concepto column, all of them
                    // count.
                    string movConceptoEsEfectivo = ColExiste(cnn, "MovimientosCaja", "Concepto")
                        ? "(mc.Concepto LIKE N'Dev:%Efectivo%' OR mc.Concepto NOT LIKE N'Dev:%')"
                        : "1=1";
                    string movEsEfectivo = movTieneFormaPago
                        ? $"((mc.IdFormaPago IS NOT NULL AND EXISTS (SELECT 1 FROM FormasPago fx WHERE fx.IdFormaPago = mc.IdFormaPago AND {ExprEfvo("fx")}))\n" +
                          $"                          OR (mc.IdFormaPago IS NULL AND {movConceptoEsEfectivo}))"
                        : movConceptoEsEfectivo;
                    // New movements are tied to the cut by its id. Legacy ones are tied by
                    // register and by a timestamp at or after the shift opened.
                    string joinMovK = movimientosCajaNew
                        ? "mc.apertura_id = a.IdCorteCaja"
                        : "mc.IdCaja = a.IdCaja AND mc.Fecha >= a.Apertura";
                    string movWhereEfectivo = movimientosCajaNew ? movIdFormaPagoEsEfectivo : movEsEfectivo;

                    bool tieneAnyMov = movimientosCajaNew || movimientosCajaLegacy;

                    // The float row gets Orden -1 so it sorts before the sales rows (0) of the
                    // same register, and a zero float adds no row.
                    string unionFondo = corteTieneFondo ? $@"
    UNION ALL
    SELECT
        a.IdCaja, {colNumCaja}, {colDescCaja}, a.IdTienda, {colNomTienda},
        a.FondoForma AS FormaPago,
        CAST(N'(+) Fondo inicial' AS NVARCHAR(40)) AS Concepto,
        a.FondoInicial, -1
    FROM Abiertas a
    LEFT  JOIN Cajas c ON c.IdCaja = a.IdCaja
    {joinTiendaA}
    WHERE a.FondoInicial <> 0" : string.Empty;

                    // One row per movement type and form. Incrementos keep their sign and sort at
                    // Orden 1; Retiros and Devoluciones are negated and sort at 2. For example,
                    // movements of +500 and 200 give rows of 500 and -200.
                    string unionMov = tieneAnyMov ? $@"
    UNION ALL
    SELECT
        a.IdCaja, {colNumCaja}, {colDescCaja}, a.IdTienda, {colNomTienda},
        {colFormaMovNom} AS FormaPago,
        CAST(CASE {colMovTipo}
                 WHEN 'Incremento' THEN N'(+) Incrementos de caja'
                 WHEN 'Retiro'     THEN N'(-) Retiros de caja'
                 ELSE                   N'(-) Devoluciones'
             END AS NVARCHAR(40)) AS Concepto,
        CASE WHEN {colMovTipo} = 'Incremento' THEN SUM(ISNULL({colMovMonto},0)) ELSE -SUM(ISNULL({colMovMonto},0)) END,
        CASE WHEN {colMovTipo} = 'Incremento' THEN 1 ELSE 2 END
    FROM Abiertas a
    INNER JOIN {(movimientosCajaNew ? "movimientos_caja" : "MovimientosCaja")} mc
            ON {joinMovK} AND {colMovTipo} IN ('Incremento','Retiro','Devuelto')
    LEFT  JOIN Cajas c ON c.IdCaja = a.IdCaja
    {joinTiendaA}
    {joinFormaMov}
    GROUP BY a.IdCaja, {colNumCaja}, {colDescCaja}, a.IdTienda, {colNomTienda}, {colMovTipo}{(movTieneFormaPago ? ", " + colFormaMovNom : string.Empty)}" : string.Empty;

                    // Efectivo neto de los movimientos de caja del turno.
                    string colEfectivoCaja = tieneAnyMov
                        ? $@"ISNULL((
            SELECT SUM(CASE WHEN {colMovTipo} = 'Incremento' THEN {colMovMonto} ELSE -{colMovMonto} END)
              FROM {(movimientosCajaNew ? "movimientos_caja" : "MovimientosCaja")} mc
             WHERE {joinMovK}
               AND {colMovTipo} IN ('Incremento','Retiro','Devuelto')
               AND {movWhereEfectivo}), 0)"
                        : "0";

                    // Cobros en efectivo de esta caja/turno. EsEfectivo sale de la marca en la
                    // forma de pago (no del nombre). Con un corte por caja, este monto lo
                    // pone después el cálculo del corte.
                    string colCobrosEfectivo = $@"ISNULL((
            SELECT SUM(z.Total) FROM (
                SELECT ISNULL(f.Nombre, N'Sin forma') AS Nombre,
                       SUM(ISNULL(p.Monto,0)) AS Total,
                       MAX(CASE WHEN {ExprEfvo("f")} THEN 1 ELSE 0 END) AS EsEfectivo
                  FROM Ventas v
                  INNER JOIN Pagos p       ON p.IdVenta = v.IdVenta{soloPagos}{filtroPago}
                  LEFT  JOIN FormasPago f  ON f.IdFormaPago = p.IdFormaPago
                 WHERE ISNULL(v.Cancelada,0)=0 AND ({joinKeyVentas}){filtroFecha}
                 GROUP BY ISNULL(f.Nombre, N'Sin forma')
            ) z WHERE z.EsEfectivo = 1), 0)";
                    // With one cut per register this SQL total is replaced, so it is not computed
                    // here.
                    if (fondoPorCaja) colCobrosEfectivo = "0";

                    // Fila del efectivo en caja: fondo en efectivo + cobros en efectivo
                    // + movimientos en efectivo.
                    string unionTotalAparte = $@"
    UNION ALL
    SELECT
        a.IdCaja, {colNumCaja}, {colDescCaja}, a.IdTienda, {colNomTienda},
        CAST(N'Efectivo' AS NVARCHAR(100)) AS FormaPago,
        CAST(N'= Efectivo en caja' AS NVARCHAR(40)) AS Concepto,
        CASE WHEN a.FondoEsEfectivo = 1 THEN a.FondoInicial ELSE 0 END
        + {colCobrosEfectivo}
        + {colEfectivoCaja},
        3
    FROM Abiertas a
    LEFT  JOIN Cajas c ON c.IdCaja = a.IdCaja
    {joinTiendaA}";

                    // When fondoPorCaja is set, the first branch is an empty SELECT whose aliases
                    // and casts still fix the union's column names and types; sales rows are
                    // appended later by AgregarCobrosDelCorte.
                    string cobrosBase = fondoPorCaja
                        ? @"SELECT CAST(NULL AS INT) AS idCaja, CAST(N'' AS NVARCHAR(50)) AS Clave, CAST(N'' AS NVARCHAR(200)) AS Nombre,
        CAST(NULL AS INT) AS Tienda, CAST(N'' AS NVARCHAR(200)) AS NombreTienda,
        CAST(N'' AS NVARCHAR(100)) AS FormaPago, CAST(N'Ventas' AS NVARCHAR(40)) AS Concepto,
        CAST(0 AS DECIMAL(18,2)) AS Monto, 0 AS Orden
    WHERE 1 = 0"
                        : $@"SELECT
        v.IdCaja AS idCaja, {colNumCaja} AS Clave, {colDescCaja} AS Nombre,
        {colTiendaV} AS Tienda, {colNomTienda} AS NombreTienda,
        ISNULL(fp.Nombre, N'Sin forma') AS FormaPago,
        CAST(N'Ventas' AS NVARCHAR(40)) AS Concepto,
        SUM(ISNULL(p.Monto, 0)) AS Monto, 0 AS Orden
    FROM Abiertas a
    INNER JOIN Ventas v       ON ISNULL(v.Cancelada,0)=0 AND ({joinKeyVentas}){filtroFecha}
    INNER JOIN Pagos p        ON p.IdVenta = v.IdVenta{soloPagos}{filtroPago}
    LEFT  JOIN FormasPago fp  ON fp.IdFormaPago = p.IdFormaPago
    LEFT  JOIN Cajas c        ON c.IdCaja = v.IdCaja
    {joinTienda}
    GROUP BY v.IdCaja, {colNumCaja}, {colDescCaja}, {colTiendaV}, {colNomTienda}, ISNULL(fp.Nombre, N'Sin forma')";

                    // AbiertasTodas numbers the open cuts, Abiertas keeps the latest per
                    // partition, and each union branch hangs off Abiertas. The cash row adds the
                    // float when it is cash, plus cash collections, plus the net cash of the
                    // movements. For example, a cash float of 1000, collections of 2500 and a net
                    // of -300 give 3200.
                    string sql = $@"
;WITH AbiertasTodas AS (
    SELECT cc.IdCorteCaja, {colCorteCaja} AS IdCaja, cc.IdTienda,
           {colAperturaTurno} AS Apertura,
           {colFondo} AS FondoInicial,
           {colFondoEsEfectivo} AS FondoEsEfectivo,
           {colNomFondo} AS FondoForma,
           ROW_NUMBER() OVER (PARTITION BY {partitionTurno} ORDER BY cc.IdCorteCaja DESC) AS rn
    FROM CorteCaja cc
    {joinFondoPago}
    WHERE cc.Estatus = 'Abierta'{whereTurno}
), Abiertas AS (
    SELECT IdCorteCaja, IdCaja, IdTienda, Apertura, FondoInicial, FondoEsEfectivo, FondoForma
    FROM AbiertasTodas
    WHERE rn = 1
)
SELECT idCaja, Clave, Nombre, Tienda, NombreTienda, FormaPago, Concepto, Monto, Orden
FROM (
    {cobrosBase}{unionFondo}{unionMov}{unionTotalAparte}
) X
WHERE 1=1{whereTiendaF}
ORDER BY Tienda, idCaja, Orden, FormaPago";

                    // The table name set here does not survive the reassignment from Llenar below.
                    DataTable dt = new DataTable("TotalEnCajas");
                    using (var cmd = new SqlCommand(sql, cnn))
                    {
                        // The parameter is added under the same condition that put @IdTienda into
                        // the SQL, so the two always match.
                        if (TiendaSeleccionada() is int ft && tieneTienda)
                            cmd.Parameters.AddWithValue("@IdTienda", ft);
                        dt = ConsultaSqlDiag.Llenar(cmd, "CorteCajaFrm");
                    }

                    // Con un corte por caja, el efectivo y los cobros salen del cálculo del corte.
                    if (fondoPorCaja) dt = AgregarCobrosDelCorte(dt);

                    // Rows appended by AgregarCobrosDelCorte come after the SQL ORDER BY, so the
                    // sort is repeated in memory. ToTable produces a sorted copy, and Orden is
                    // then dropped because it only served for sorting.
                    if (dt.Columns.Contains("Orden"))
                    {
                        dt.DefaultView.Sort = "Tienda, idCaja, Orden, FormaPago";
                        dt = dt.DefaultView.ToTable();
                        dt.Columns.Remove("Orden");
                    }

                    // Columns are created when the table is bound, so they can only be configured
                    // after this line.
                    gridControl1.DataSource = dt;
                    gridView1.BestFitColumns();
                    GridViewHelper.AplicarTodasMejoras(gridView1);

                    // Captions and widths set after BestFitColumns override the fitted widths for
                    // these columns.
                    ConfigurarColumna("idCaja",       "Id Caja",       70);
                    ConfigurarColumna("Clave",        "Clave",         80);
                    ConfigurarColumna("Nombre",       "Caja",         160);
                    ConfigurarColumna("Tienda",       "Id Tienda",     70);
                    ConfigurarColumna("NombreTienda", "Tienda",       160);
                    ConfigurarColumna("FormaPago",    "Forma de Pago",150);
                    ConfigurarColumna("Concepto",     "Concepto",     100);
                    ConfigurarColumna("Monto",        "Monto",        110, "N2");
                }
            }
            catch (Exception ex)
            {
                XtraMessageBox.Show("Error al cargar el total en cajas: " + ex.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Silently skips a field the grid does not have, such as Orden after it is removed, and
        /// applies a numeric display format only when one is given.
        /// </summary>
        private void ConfigurarColumna(string fieldName, string caption, int width, string format = "")
        {
            var col = gridView1.Columns[fieldName];
            if (col == null) return;
            col.Caption = caption;
            col.Width = width;
            if (!string.IsNullOrEmpty(format))
            {
                col.DisplayFormat.FormatType   = DevExpress.Utils.FormatType.Numeric;
                col.DisplayFormat.FormatString = format;
            }
        }

        // Para cada fila "= Efectivo en caja", el efectivo lo calcula el corte de esa
        // caja, y cada forma de pago con monto de su desglose se agrega como fila de
        // Ventas. Si el corte de una caja no se puede leer, su efectivo queda en blanco
        // y se avisa al final.
        private static DataTable AgregarCobrosDelCorte(DataTable dt)
        {
            // Failure messages are collected so that a single warning can cover every register
            // whose cut could not be read.
            var avisos = new System.Collections.Generic.List<string>();
            // New rows are held here because adding to dt.Rows while a foreach walks it throws an
            // InvalidOperationException.
            var extras = new System.Collections.Generic.List<object[]>();

            foreach (DataRow r in dt.Rows)
            {
                // Only the computed cash rows that carry both a register and a store are handled;
                // every other row is left as the SQL produced it.
                if (!string.Equals(Convert.ToString(r["Concepto"]), "= Efectivo en caja", System.StringComparison.Ordinal)
                    || r["idCaja"] == DBNull.Value || r["Tienda"] == DBNull.Value) continue;

                int idCaja   = Convert.ToInt32(r["idCaja"]);
                int idTienda = Convert.ToInt32(r["Tienda"]);

                Cajas.CajaService.TotalesCaja tot;
                // Totals come from CajaService for this store and register pair. An exception
                // blanks only this register's cash and moves on to the next one.
                try { tot = Cajas.CajaService.ObtenerTotalesCaja(idTienda, idCaja); }
                catch (System.Exception ex)
                {
                    r["Monto"] = DBNull.Value;
                    avisos.Add($"Caja {r["Clave"]} ({r["NombreTienda"]}): {ex.Message}");
                    continue;
                }

                // Replaces the SQL value, which was computed with zero collections, with the cut's
                // own cash total.
                r["Monto"] = tot.EfectivoEnCaja;

                // Cada forma de pago con monto del desglose del corte va como fila de Ventas.
                if (tot.DesglosePorFormaPago != null)
                    foreach (DataRow d in tot.DesglosePorFormaPago.Rows)
                    {
                        // A breakdown without a Total column, or with a DBNull total, is treated
                        // as zero and skipped by the next check.
                        decimal monto = d.Table.Columns.Contains("Total") && d["Total"] != DBNull.Value
                            ? Convert.ToDecimal(d["Total"])
                            : decimal.Zero;
                        // Forms with a zero total add no row.
                        if (monto == decimal.Zero) continue;

                        // Values are listed in the query's column order: idCaja, Clave, Nombre,
                        // Tienda, NombreTienda, FormaPago, Concepto, Monto, Orden. Orden 0 places
                        // them with the sales rows when the table is re-sorted.
                        extras.Add(new object[]
                        {
                            idCaja, r["Clave"], r["Nombre"],
                            idTienda, r["NombreTienda"],
                            Convert.ToString(d["FormaPago"]) ?? "",
                            "Ventas", monto, 0
                        });
                    }
            }

            // Added after the loop is done, so enumeration is never disturbed.
            foreach (var e in extras) dt.Rows.Add(e);

            if (avisos.Count > 0)
                XtraMessageBox.Show(
                    "No se pudo leer el corte de estas cajas, así que su efectivo aparece en blanco:\n\n" + string.Join("\n", avisos),
                    "Total en Cajas", MessageBoxButtons.OK, MessageBoxIcon.Warning);

            // The same table is returned with its rows changed in place and the extras appended.
            return dt;
        }

        // Indica si la columna existe en la tabla: la base de cada instalación puede no
        // tener todas las columnas, así que la consulta se arma solo con las que haya.
        private static bool ColExiste(SqlConnection cnn, string tabla, string columna)
        {
            // COL_LENGTH gives NULL when either the table or the column is missing, and any error
            // also yields false, so a missing object simply switches off the SQL fragment that
            // depends on it.
            try
            {
                using var cmd = new SqlCommand(
                    "SELECT CASE WHEN COL_LENGTH(@t,@c) IS NULL THEN 0 ELSE 1 END", cnn);
                // The table is always looked up in the dbo schema.
                cmd.Parameters.AddWithValue("@t", $"dbo.{tabla}");
                cmd.Parameters.AddWithValue("@c", columna);
                // Each check is a separate round trip on the open connection, and CargarDatos
                // makes many of them on every reload.
                return Convert.ToInt32(cmd.ExecuteScalar() ?? 0) == 1;
            }
            catch { return false; }
        }
    }
}
