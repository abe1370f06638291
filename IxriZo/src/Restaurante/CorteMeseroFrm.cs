using System;
using System.Data;
using DevExpress.XtraEditors;
using Microsoft.Data.SqlClient;
using IxriZo.Core.Impresion;
using IxriZo.Helpers;
using static IxriZo.Helpers.Diseno;
using IxriZo.Sincronizacion;

namespace IxriZo.Restaurante
{
    /// <summary>
    /// Corte del MESERO, separado del corte de caja: las cuentas que cerró el mesero en el
    /// período, con sus comensales, lo cobrado y sus propinas.
    /// </summary>
    public sealed partial class CorteMeseroFrm : XtraForm
    {
        private readonly int      _idMesero;
        private readonly string   _nombre;
        private readonly DateTime _desde;
        private readonly DateTime? _hasta;

        public CorteMeseroFrm(int idMesero, string nombre, DateTime desde, DateTime? hasta = null)
        {
            // A null _hasta means the shift is still open. Every query then drops its upper bound
            // and the header reads "corte abierto".
            _idMesero = idMesero;
            _nombre   = nombre;
            _desde    = desde;
            _hasta    = hasta;
            InitializeComponent();
            ConfigurarUi();
        }

        private void ConfigurarUi()
        {
            Text = "Corte del mesero · " + _nombre;
            flpBarra.BackColor = Paleta.Fondo;
            Diseno.Rotulo(_lblResumen, Tipo.Realce);
            Diseno.Boton(btnImprimir, EstiloBoton.Relleno, color: Paleta.Azul);
            Diseno.Boton(btnCerrar,   EstiloBoton.Neutro);
        }

        /// <summary>
        /// Loads only once, on Load. The grid summaries added in Cargar are therefore not stacked
        /// by repeated loads.
        /// </summary>
        private void CorteMeseroFrm_Load(object sender, EventArgs e) => Cargar();

        private void btnImprimir_Click(object sender, EventArgs e) => Imprimir();
        private void btnCerrar_Click(object sender, EventArgs e)   => Close();

        // ------------------------------------------------------------------
        //  Carga
        // ------------------------------------------------------------------

        private void Cargar()
        {
            try
            {
                // One connection is shared by the column checks, the ticket query and the tip
                // read. It is disposed when Cargar returns.
                using var cnn = new SqlConnection(ConexionRouter.CadenaActiva());
                cnn.Open();

                // Las columnas de cortesía (ImporteCortesia / EsCortesia) se verifican antes de
                // usarlas, para que la pantalla siga funcionando si la migración no se ha corrido.
                bool hayCortesia = ColExiste(cnn, "DetalleComandas", "ImporteCortesia")
                                && ColExiste(cnn, "DetalleComandas", "EsCortesia");

                // Venta viva: la cuenta cancelada NO cuenta en las cifras del mesero.
                string viva = ReportesRestauranteFrm.CondicionVentaViva(
                    ColExiste(cnn, "Ventas", "IdComanda"), ColExiste(cnn, "Ventas", "Cancelada"));

                // Una fila por cuenta cerrada; Total es el de la cuenta (MaestroComandas.Total).
                using var cmd = new SqlCommand(SqlCuentas(hayCortesia, _hasta.HasValue,
                    ColExiste(cnn, "MaestroComandas", "IdTienda"), viva), cnn);
                cmd.Parameters.AddWithValue("@m", _idMesero);
                cmd.Parameters.AddWithValue("@f", _desde);
                if (_hasta.HasValue) cmd.Parameters.AddWithValue("@h", _hasta.Value);
                // @tienda is always sent, even when the query text has no store filter. The
                // parameter list therefore stays the same whether or not IdTienda exists.
                cmd.Parameters.AddWithValue("@tienda", Program.IdTienda);

                var tabla = new DataTable();
                new SqlDataAdapter(cmd).Fill(tabla);
                // The grid is bound before the totals are summed, so a failure while summing still
                // leaves the rows visible.
                _grid.DataSource = tabla;

                decimal total = 0m, cortesia = 0m, descuento = 0m;
                int personas = 0;
                foreach (DataRow fila in tabla.Rows)
                {
                    // A NULL Total or Personas counts as zero instead of failing the whole
                    // close-out.
                    total    += fila["Total"] == DBNull.Value ? 0m : Convert.ToDecimal(fila["Total"]);
                    personas += fila["Personas"] == DBNull.Value ? 0 : Convert.ToInt32(fila["Personas"]);
                    // The Cortesias and Descuentos columns exist in the table only when
                    // hayCortesia is true. Reading them otherwise would throw.
                    if (hayCortesia)
                    {
                        if (fila["Cortesias"] != DBNull.Value) cortesia  += Convert.ToDecimal(fila["Cortesias"]);
                        if (fila["Descuentos"] != DBNull.Value) descuento += Convert.ToDecimal(fila["Descuentos"]);
                    }
                }

                // The tip comes from Pagos through Ventas, not from the ticket rows. A failed read
                // is reported in the header instead of showing $0.00.
                var (propina, propinaLeida) = LeerPropina(cnn);

                _lblResumen.Text =
                    $"{_nombre}   ·   {PeriodoTexto()}\r\n" +
                    $"Cuentas: {tabla.Rows.Count}   ·   Comensales: {personas}   ·   Cobrado: {total:C2}\r\n" +
                    (propinaLeida ? $"Propina: {propina:C2}" : "Propina: NO SE PUDO LEER — reintente antes de firmar") +
                    (hayCortesia ? $"   ·   Cortesías: {cortesia:C2}   ·   Descuentos: {descuento:C2}" : "");

                // Los totales de la cuadrícula dicen lo mismo que el encabezado: así el mesero
                // firma una cifra y el administrador ve la misma.
                if (_view.Columns["Total"] != null)
                {
                    _view.Columns["Total"].DisplayFormat.FormatString = "C2";
                    _view.Columns["Total"].Summary.Add(DevExpress.Data.SummaryItemType.Sum, "Total", "{0:C2}");
                }
                foreach (var col in new[] { "Cortesias", "Descuentos" })
                {
                    // Skipped when the courtesy columns were left out of the SELECT. The column
                    // lookup would return null for them.
                    if (!hayCortesia || _view.Columns[col] == null) continue;
                    _view.Columns[col].DisplayFormat.FormatString = "C2";
                    _view.Columns[col].Summary.Add(DevExpress.Data.SummaryItemType.Sum, col, "{0:C2}");
                }
                _view.BestFitColumns();
            }
            catch (Exception ex)
            {
                // Any load failure only warns. The form stays open with whatever the grid and
                // header held before.
                XtraMessageBox.Show(ex.Message, "Corte del mesero", System.Windows.Forms.MessageBoxButtons.OK,
                    System.Windows.Forms.MessageBoxIcon.Warning);
            }
        }

        /// <summary>
        /// La consulta de las cuentas del mesero, cerradas en el período.
        ///
        /// - Filtra <c>mc.IdMesero</c>: la cuenta se atribuye al mesero de la comanda.
        /// - <c>Status = 5</c> son las cuentas cerradas.
        /// - <c>FechaCierre</c>, no <c>FechaApertura</c>: el mesero firma lo que
        ///   <b>cobró</b>, no lo que abrió.
        /// - Las cortesías y descuentos suman el detalle que no está cancelado
        ///   (<c>d.Status &lt;&gt; 5</c>).
        /// - Las columnas de cortesía NO aparecen en el SELECT cuando no existen y se
        ///   cae a un corte sin ese detalle.
        /// </summary>
        /// <param name="viva">
        /// La expresión de <c>CondicionVentaViva</c>: deja fuera la venta de una cuenta
        /// cancelada.
        /// </param>
        internal static string SqlCuentas(bool hayCortesia, bool conHasta,
                                          bool conTienda, string viva) =>
            $@"
                    SELECT mc.Folio,
                           ISNULL(CAST(ms.Numero AS NVARCHAR(20)), '—') AS Mesa,
                           mc.FechaApertura             AS Abierta,
                           mc.FechaCierre               AS Cerrada,
                           mc.NumPersonas               AS Personas,
                           mc.Total{(hayCortesia
                               ? @", ISNULL((SELECT SUM(d.ImporteCortesia) FROM dbo.DetalleComandas d
                              WHERE d.IdComanda = mc.IdComanda AND d.Status <> 5
                                AND ISNULL(d.EsCortesia, 0) = 1), 0) AS Cortesias
                   , ISNULL((SELECT SUM(d.ImporteCortesia) FROM dbo.DetalleComandas d
                              WHERE d.IdComanda = mc.IdComanda AND d.Status <> 5
                                AND ISNULL(d.EsCortesia, 0) = 0), 0) AS Descuentos"
                               : "")}
                    FROM   dbo.MaestroComandas mc
                    LEFT   JOIN dbo.Mesas ms ON ms.IdMesa = mc.IdMesa
                    WHERE  mc.IdMesero = @m AND mc.Status = 5 AND mc.FechaCierre >= @f{(conHasta ? " AND mc.FechaCierre < @h" : "")}{(conTienda ? " AND mc.IdTienda = @tienda" : "")}{viva}
                    ORDER  BY mc.FechaCierre";

        /// <summary>
        /// La propina que ESTE mesero cobró, leída de <c>Pagos</c>.
        ///
        /// Si existe <c>Pagos.IdMeseroPropina</c>, la propina se atribuye a
        /// <c>ISNULL(p.IdMeseroPropina, mc.IdMesero)</c>; si no, al mesero de la cuenta.
        /// Se filtra por tienda cuando la tabla de comandas la lleva.
        ///
        /// Que NO se pueda leer se cuenta aparte: el mesero firma con esto, y eso no admite un fallo
        /// silencioso que diga "$0.00" sin más.
        /// </summary>
        private (decimal Monto, bool Leida) LeerPropina(SqlConnection cnn)
        {
            try
            {
                // A missing Propina column counts as a successful read of zero. The header shows
                // $0.00 and not the retry warning.
                if (!ColExiste(cnn, "Pagos", "Propina")) return (0m, true);

                // Con la columna ausente el filtro es sobre el mesero de la cuenta.
                bool desacoplo = ColExiste(cnn, "Pagos", "IdMeseroPropina");
                // Payments with a NULL IdMeseroPropina fall back to the ticket's waiter. That
                // matches the filter used when the column does not exist.
                string filtro = desacoplo ? "ISNULL(p.IdMeseroPropina, mc.IdMesero) = @m" : "mc.IdMesero = @m";

                using var cmd = new SqlCommand(@"
                    SELECT ISNULL(SUM(p.Propina), 0)
                    FROM   dbo.Pagos p
                    INNER JOIN dbo.Ventas v          ON v.IdVenta   = p.IdVenta
                    INNER JOIN dbo.MaestroComandas mc ON mc.IdComanda = v.IdComanda
                    WHERE  " + filtro + @" AND mc.Status = 5 AND mc.FechaCierre >= @f" + FiltroHasta() + FiltroTienda(cnn, "mc") + @"
                      AND  ISNULL(v.Cancelada,0) = 0", cnn);
                // Same @m, @f, @h and @tienda values as the ticket query, so tips and tickets
                // cover the same waiter, period and store.
                cmd.Parameters.AddWithValue("@m", _idMesero);
                cmd.Parameters.AddWithValue("@f", _desde);
                if (_hasta.HasValue) cmd.Parameters.AddWithValue("@h", _hasta.Value);
                cmd.Parameters.AddWithValue("@tienda", Program.IdTienda);
                // ISNULL(SUM) already turns an empty set into 0. The ?? covers a null scalar
                // result.
                return (Convert.ToDecimal(cmd.ExecuteScalar() ?? 0m), true);
            }
            catch (Exception ex)
            {
                // No tumba el corte, pero no se traga el fallo: es una cifra que el mesero firma.
                AppLogger.Warn("[CorteMeseroFrm] la propina no se pudo leer: " + ex.Message);
                // The false flag makes the header ask for a retry before the waiter signs.
                return (0m, false);
            }
        }

        /// <summary>
        /// Exclusive upper bound, the same as SqlCuentas. A ticket closed exactly at _hasta belongs
        /// to the next period.
        /// </summary>
        private string FiltroHasta() => _hasta.HasValue ? " AND mc.FechaCierre < @h" : string.Empty;

        private string PeriodoTexto()
        {
            var desde = $"{FormatoFechaDocumento.FechaHora(_desde)}";
            return _hasta.HasValue
                ? $"del {desde} al {FormatoFechaDocumento.FechaHora(_hasta.Value)}"
                : $"desde {desde} (corte abierto)";
        }

        /// <returns>Fragmento de filtro por tienda, o <see cref="string.Empty"/> si la tabla
        /// de comandas no lleva tienda.</returns>
        private static string FiltroTienda(SqlConnection cnn, string alias)
            => ColExiste(cnn, "MaestroComandas", "IdTienda")
                ? " AND " + alias + ".IdTienda = @tienda"
                : string.Empty;

        /// <summary>
        /// ¿La columna existe? Una pantalla que lee columnas de una migración no aplicada
        /// debe degradar, no reventar.
        /// </summary>
        private static bool ColExiste(SqlConnection cnn, string tabla, string col)
        {
            // Any error, including a missing table, is taken as "column absent". The caller then
            // builds a query without that column.
            try
            {
                using var cmd = new SqlCommand(
                    "SELECT CASE WHEN COL_LENGTH(@t, @c) IS NULL THEN 0 ELSE 1 END", cnn);
                // COL_LENGTH returns NULL when either the table or the column does not exist. The
                // schema prefix is fixed to dbo to match the queries.
                cmd.Parameters.AddWithValue("@t", "dbo." + tabla);
                cmd.Parameters.AddWithValue("@c", col);
                return Convert.ToInt32(cmd.ExecuteScalar() ?? 0) == 1;
            }
            catch
            {
                return false;
            }
        }

        // ------------------------------------------------------------------
        //  Impresión
        // ------------------------------------------------------------------

        /// <summary>
        /// La ventana cerrada que se manda a imprimir. <paramref name="ahoraServidor"/> cierra
        /// un turno que sigue abierto, para que entren las cuentas que se están cobrando AHORA.
        /// </summary>
        internal static VentanaReporteMesero VentanaImpresion(DateTime desde, DateTime? hasta,
                                                              Func<DateTime> ahoraServidor)
            => new(desde, hasta ?? ahoraServidor().AddMinutes(1), ConHora: true);

        private void Imprimir()
        {
            try
            {
                // The cursor is restored in finally, so a failed print never leaves the wait
                // cursor on.
                Cursor = System.Windows.Forms.Cursors.WaitCursor;

                // For an open shift the end of the window is server time plus one minute. For
                // example, at 22:15:30 the window ends at 22:16:30, so tickets being charged right
                // now are included. A closed shift keeps its own _hasta.
                var ventana = VentanaImpresion(_desde, _hasta, ReporteMeseroService.AhoraServidor);
                // Prints a single waiter for the current store, using the same category and item
                // toggles shown on the bar.
                if (!ReporteMeseroPrintService.Imprimir(this, new[] { (_idMesero, Program.IdTienda) },
                        ventana, chkPorCategoria.Checked, chkPorArticulo.Checked, out var error))
                {
                    // A false return carries the reason in error. An exception is handled
                    // separately below.
                    XtraMessageBox.Show(this, "No se imprimió la hoja del mesero:\r\n\r\n" + error, "Imprimir",
                        System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Warning);
                }
            }
            catch (Exception ex)
            {
                XtraMessageBox.Show(ex.Message, "Imprimir", System.Windows.Forms.MessageBoxButtons.OK,
                    System.Windows.Forms.MessageBoxIcon.Warning);
            }
            finally { Cursor = System.Windows.Forms.Cursors.Default; }
        }
    }
}
