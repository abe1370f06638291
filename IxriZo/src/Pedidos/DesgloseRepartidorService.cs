/*
 * Builds the per-delivery-person section of the cash cut by reading live database rows and handing
 * them to DesgloseRepartidorCalculo.Calcular. Obtener checks a configuration flag, opens one
 * connection and runs up to four readers in sequence on it: payments, cash movements, credit and
 * committed orders. Each reader appends to its own list and adds warnings to a shared list. Every
 * reader first probes the schema with Tab and Col and builds its SQL only from tables and columns
 * that exist, so the same code runs on bases with different column sets. RepartidorDeLaVenta is a
 * separate single-sale lookup that opens its own connection.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Data.SqlClient;
using IxriZo.Cajas;
using IxriZo.Core.Cajas;
using IxriZo.Diagnostico;
using IxriZo.Helpers;

namespace IxriZo.Pedidos
{
    /// <summary>
    /// Lee, desde la BD en vivo, lo que hay que presentar en el apartado
    /// «Cobros por repartidor» del corte de caja.
    ///
    /// La aritmética vive en <see cref="DesgloseRepartidorCalculo"/>; aquí sólo se lee.
    /// Las lecturas van dentro de un try/catch que registra el error y deja avisos en
    /// el resultado: si una tabla o una columna no existe, el apartado sale incompleto
    /// pero el corte sigue funcionando con lo de siempre.
    ///
    /// El repartidor de un cobro sale de PedidoRepartidor, que guarda a QUIÉN se le dio
    /// el pedido (Activo DESC y, entre varios, el último registrado con
    /// IdPedidoRepartidor DESC). Si el pedido no tiene la fila se usa el usuario del
    /// cobro cuando ese usuario es repartidor. Si nada liga, el cobro queda sin
    /// repartidor — visible, no se oculta.
    /// </summary>
    public static class DesgloseRepartidorService
    {
        /// <summary>
        /// Configuration key read by Habilitado; when its value is not recognised as true, Obtener
        /// skips every query.
        /// </summary>
        public const string ClaveDesglose = "CORTE_DESGLOSA_REPARTIDOR";

        /// <summary>
        /// Decide el repartidor FIJO de una venta según PedidoRepartidor.IdUsuario
        /// (Activo DESC, IdPedidoRepartidor DESC). Si la venta no está repartida o la
        /// tabla no existe: null.
        /// </summary>
        public static int? RepartidorDeLaVenta(int idVenta)
        {
            // Ids of zero or below return null without opening a connection.
            if (idVenta <= 0) return null;
            try
            {
                using (var cnn = SqlConnectionFactory.OpenNew())
                {
                    // A missing table or IdVenta column is treated as "no assigned person" rather
                    // than as an error.
                    if (!Tab(cnn, "PedidoRepartidor") || !Col(cnn, "PedidoRepartidor", "IdVenta"))
                        return null;
                    // The ORDER BY prefers an active assignment over an inactive one and, among
                    // equals, takes the highest IdPedidoRepartidor. LeerCobros and LeerCredito
                    // embed the same ordering, so all three agree on who owns a sale.
                    using (var cmd = new SqlCommand(
                        "SELECT TOP 1 pr.IdUsuario FROM dbo.PedidoRepartidor pr WHERE pr.IdVenta = @v ORDER BY pr.Activo DESC, pr.IdPedidoRepartidor DESC", cnn))
                    {
                        cmd.CommandTimeout = 15;
                        cmd.Parameters.AddWithValue("@v", idVenta);
                        var r = cmd.ExecuteScalar();
                        // ExecuteScalar gives null when no row matches and DBNull when the row
                        // exists with a null IdUsuario; both map to null.
                        return r == null || r == DBNull.Value ? (int?)null : Convert.ToInt32(r);
                    }
                }
            }
            catch (Exception ex)
            {
                // Any failure, including a connection that cannot be opened, is logged at debug
                // level and returned as null, so callers cannot tell "not assigned" from "lookup
                // failed".
                AppLogger.Debug("[DesgloseRepartidorService.RepartidorDeLaVenta] " + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// The value is trimmed and compared: "TRUE" and "SI" in any letter case, and the exact
        /// "1", enable the section. A null setting becomes an empty string and, like "yes" or "0",
        /// disables it. A configuration read that throws also yields false.
        /// </summary>
        public static bool Habilitado()
        {
            try
            {
                var v = (new IxriZo.Configuracion.ConfigService().Get(ClaveDesglose) ?? string.Empty).Trim();
                return v.Equals("TRUE", StringComparison.OrdinalIgnoreCase) || v == "1"
                    || v.Equals("SI", StringComparison.OrdinalIgnoreCase);
            }
            catch (Exception ex) { AppLogger.Debug("[DesgloseRepartidorService] " + ex.Message); return false; }
        }

        /// <summary>
        /// Returns a Resultado on every path: disabled, complete, or partial after a read error.
        /// creditoPorVenta lets a caller that already computed the shift's credit pass its rows in,
        /// so the credit query is not run twice. When hasta is set, the result carries no committed
        /// amounts.
        /// </summary>
        public static DesgloseRepartidorCalculo.Resultado Obtener(
            int idTienda, int? idCaja, int? aperturaId,
            DateTime? desde, DateTime? hasta,
            IEnumerable<CreditoOtorgadoCalculo.Renglon> creditoPorVenta = null)
        {
            // When disabled, this returns the calculator's result with the enabled flag false and
            // no data lists; no connection is opened.
            if (!Habilitado())
                return DesgloseRepartidorCalculo.Calcular(false, null, null, null, null);

            // The lists are created outside the try, so rows appended before an exception survive
            // into the catch branch.
            var cobros = new List<DesgloseRepartidorCalculo.CobroRepartidor>();
            var movs = new List<DesgloseRepartidorCalculo.MovimientoRepartidor>();
            var comprometidos = new List<DesgloseRepartidorCalculo.ComprometidoRepartidor>();
            var credito = new List<DesgloseRepartidorCalculo.CreditoRepartidor>();
            var avisos = new List<string>();

            // Only this outer try guards the payment, movement and committed readers; LeerCredito
            // has its own inner handler just for its person lookup.
            try
            {
                using (var cnn = SqlConnectionFactory.OpenNew())
                {
                    // The readers share this one connection and run one after another. Each
                    // disposes its reader before returning, so the next command can run.
                    LeerCobros(cnn, idTienda, idCaja, aperturaId, desde, hasta, cobros, avisos);
                    LeerMovimientos(cnn, aperturaId, movs, avisos);
                    // Lo FIADO se cuenta igual que el corte y que la pestaña «Ventas a crédito»
                    // (CajaService.CreditoOtorgadoDelTurno), repartido por persona.
                    LeerCredito(cnn, idTienda, idCaja, aperturaId, desde, creditoPorVenta, credito, avisos);

                    // Comprometido: lo repartido y aún sin entregar. Sólo tiene sentido
                    // en el «estado actual» (sin rango histórico).
                    if (hasta == null)
                        LeerComprometidos(cnn, idTienda, idCaja, comprometidos);
                }
            }
            catch (Exception ex)
            {
                // Exceptions from any reader arrive here, including the credit total query that
                // LeerCredito does not guard itself.
                ErroresUi.Registrar("DesgloseRepartidorService.Obtener", ex);
                // Un error de lectura no se oculta: se calcula con lo que se alcanzó a
                // leer y se avisa que el apartado pudo quedar incompleto.
                var r = DesgloseRepartidorCalculo.Calcular(true, cobros, movs, comprometidos, credito);
                // Warnings gathered before the failure go first, followed by the message saying
                // the section may be incomplete.
                r.Avisos.AddRange(avisos);
                r.Avisos.Add("El apartado por repartidor pudo quedar INCOMPLETO: " + ex.Message);
                return r;
            }

            // The normal path makes the same Calcular call as the error branch and then appends
            // the readers' warnings.
            var resultado = DesgloseRepartidorCalculo.Calcular(true, cobros, movs, comprometidos, credito);
            resultado.Avisos.AddRange(avisos);
            return resultado;
        }

        // ------------------------------------------------------------------

        private static void LeerCobros(SqlConnection cnn, int idTienda, int? idCaja, int? aperturaId,
            DateTime? desde, DateTime? hasta,
            List<DesgloseRepartidorCalculo.CobroRepartidor> destino, List<string> avisos)
        {
            // If any of these three tables is missing, no payment rows are produced and no warning
            // is added.
            if (!Tab(cnn, "Pagos") || !Tab(cnn, "Ventas") || !Tab(cnn, "FormasPago"))
                return;

            bool ventaCancelada = Col(cnn, "Ventas", "Cancelada");
            bool cols_IdTienda = Col(cnn, "Ventas", "IdTienda");
            // The box filter applies only when a box was requested and Pagos has IdCaja; otherwise
            // payments from every box are read.
            bool pagoIdCaja = idCaja != null && Col(cnn, "Pagos", "IdCaja");
            bool ventasHora = Col(cnn, "Ventas", "Hora");
            bool ventasFecha = Col(cnn, "Ventas", "Fecha");
            bool pagoTipo = Col(cnn, "Pagos", "Tipo");
            bool pagoEsCobranza = Col(cnn, "Pagos", "EsCobranza");
            // Both the table and its IdVenta column are required because the subqueries below
            // correlate on pr.IdVenta.
            bool tieneRepartidor = Tab(cnn, "PedidoRepartidor") && Col(cnn, "PedidoRepartidor", "IdVenta");
            // Si el pedido no tiene repartidor asignado, el cobro se atribuye al usuario
            // que lo registró cuando ese usuario es repartidor.
            bool cobroReal = Col(cnn, "Pagos", "IdUsuario") && Col(cnn, "Usuarios", "EsRepartidor");
            // Monto is preferred over Importe; the chosen column is inlined into the SELECT as the
            // amount.
            string monto = Col(cnn, "Pagos", "Monto") ? "p.Monto"
                         : Col(cnn, "Pagos", "Importe") ? "p.Importe" : null;
            // With no amount column, no payment rows are produced and no warning is added.
            if (monto == null) return; // sin columna de importe no hay qué sumar

            // A filter is added only when its column exists. For example, a base without
            // Ventas.Cancelada does not exclude cancelled sales.
            var condVenta = new List<string>();
            if (ventaCancelada) condVenta.Add("ISNULL(v.Cancelada, 0) = 0");
            if (cols_IdTienda) condVenta.Add("v.IdTienda = @tienda");
            if (pagoIdCaja) condVenta.Add("p.IdCaja = @caja");
            // A null Tipo counts as 'Pago'. Only payment and change rows are read, and change rows
            // are flagged later through EsCambio.
            if (pagoTipo) condVenta.Add("ISNULL(p.Tipo, 'Pago') IN ('Pago', 'Cambio')");
            // Rows marked as collections are left out; a null flag counts as a sale payment.
            if (pagoEsCobranza) condVenta.Add("ISNULL(p.EsCobranza, 0) = 0");

            bool pagoFecha = Col(cnn, "Pagos", "Fecha");
            // Filtering by opening needs both an opening id and Ventas.IdCorteCaja; the
            // @AperturaTurno parameter is bound under the same condition.
            bool porApertura = aperturaId.HasValue && Col(cnn, "Ventas", "IdCorteCaja");
            // Los cobros se acotan al turno igual que en el corte.
            var (fron, fronFin) = IxriZo.Cajas.CajaService.FronteraDelTurno(cnn, null, aperturaId);
            // The shift predicate comes from the same CajaService helper the cut uses. It is built
            // from whichever date, time, opening and boundary columns exist, so both sections
            // bound payments the same way.
            string condTurno = IxriZo.Cajas.CajaService.CondicionCobroEnTurno(pagoFecha, ventasHora,
                desde.HasValue && ventasFecha, hasta.HasValue && ventasFecha, "p", "v",
                IxriZo.Cajas.CajaService.ColumnaEsInstante(cnn, null, "Ventas", "Fecha"),
                porApertura, fron.HasValue, fronFin.HasValue,
                aperturaId.HasValue && Col(cnn, "Pagos", "AperturaId"), "@AperturaTurno");

            // The shift predicate is appended directly after this WHERE, which is why an empty
            // filter list still produces WHERE 1 = 1 for it to follow.
            string cond = condVenta.Count > 0 ? "WHERE " + string.Join(" AND ", condVenta) : "WHERE 1 = 1";
            cond += condTurno;

            string exprNombre = ExprNombreUsuario(cnn, "u");
            // Correlated subquery per sale. It yields NULL for a sale with no PedidoRepartidor
            // row, which is what lets the COALESCE below fall back.
            string repPedido = tieneRepartidor
                ? "(SELECT TOP 1 pr.IdUsuario FROM dbo.PedidoRepartidor pr\r\n" +
                  "                      WHERE pr.IdVenta = v.IdVenta ORDER BY pr.Activo DESC, pr.IdPedidoRepartidor DESC)"
                : "CAST(NULL AS INT)";
            string repCobro = cobroReal
                ? "(SELECT TOP 1 uc.IdUsuario FROM dbo.Usuarios uc\r\n" +
                  "                      WHERE uc.IdUsuario = p.IdUsuario AND ISNULL(uc.EsRepartidor, 0) = 1)"
                : "CAST(NULL AS INT)";
            // COALESCE tries the assigned person first and the paying user second. Example: a sale
            // with no assignment, paid by user 7 flagged EsRepartidor, gets 7; if user 7 is not
            // flagged, it gets NULL and the payment has no person. When neither source exists, the
            // expression is a typed NULL.
            string repFijo = tieneRepartidor && cobroReal ? $"COALESCE({repPedido}, {repCobro})" : (tieneRepartidor ? repPedido : repCobro);

            // Uses the same ORDER BY as the person subquery, so the order id and the person come
            // from the same PedidoRepartidor row.
            string idPedidoCol = tieneRepartidor
                ? "(SELECT TOP 1 pr.IdPedido FROM dbo.PedidoRepartidor pr\r\n" +
                  "                      WHERE pr.IdVenta = v.IdVenta ORDER BY pr.Activo DESC, pr.IdPedidoRepartidor DESC)"
                : "CAST(NULL AS INT)";

            // When no name column exists, the name expression is a constant and alias u is never
            // referenced, so the join is left out.
            string joinU = exprNombre == "''" ? string.Empty : "LEFT JOIN dbo.Usuarios u ON u.IdUsuario = x.IdRepartidor";

            // The CTE yields one row per payment. The outer query groups by person, name, payment
            // label, change flag and whether the payment belongs to an order. COUNT(DISTINCT
            // IdPedido) ignores NULLs, so counter sales contribute zero orders. MAX(EsEfectivo)
            // marks a group as cash when any payment in it is cash.
            var cmd = new SqlCommand($@"
WITH cobros AS (
    SELECT {repFijo} AS IdRepartidor,
           {idPedidoCol}     AS IdPedido,
           -- EL MISMO RÓTULO QUE EL CORTE, letra por letra. Aquí decía CONCAT('Forma ', IdFormaPago),
           -- así que un cobro cuya forma se borró del catálogo salía como «Forma 12» en este
           -- apartado y como «SIN FORMA» en el desglose de arriba: el MISMO dinero con dos nombres
           -- en el MISMO papel, imposible de cuadrar renglón contra renglón, y con un rubro que no
           -- existe en ningún otro lado del corte. Con IdFormaPago en NULL era peor todavía —
           -- CONCAT dejaba la cadena «Forma » a secas—. El rótulo sale del motor y no de un literal
           -- tecleado aquí (DesgloseRepartidorCalculo.SinForma == CorteCajaCalculo.FormaSinResolver).
           LTRIM(RTRIM(ISNULL(NULLIF(LTRIM(RTRIM(fp.Nombre)), ''), N'{DesgloseRepartidorCalculo.SinForma}'))) AS FormaPago,
           CASE WHEN {IxriZo.Cajas.FormasPagoFlags.ExprEsEfectivo("fp")} THEN 1 ELSE 0 END AS EsEfectivo,
           {(pagoTipo ? "CASE WHEN UPPER(LTRIM(RTRIM(ISNULL(p.Tipo, 'Pago')))) = 'CAMBIO' THEN 1 ELSE 0 END" : "0")} AS EsCambio,
           {monto} AS Monto
    FROM dbo.Pagos p
    INNER JOIN dbo.Ventas v     ON v.IdVenta = p.IdVenta
    LEFT  JOIN dbo.FormasPago fp ON fp.IdFormaPago = p.IdFormaPago
    {cond}
)
SELECT x.IdRepartidor,
       {exprNombre}                       AS Nombre,
       x.FormaPago,
       MAX(x.EsEfectivo)              AS EsEfectivo,
       x.EsCambio                     AS EsCambio,
       SUM(x.Monto)                   AS Importe,
       COUNT(DISTINCT x.IdPedido)     AS Pedidos,
       CASE WHEN x.IdPedido IS NULL THEN 0 ELSE 1 END AS DePedido
FROM cobros x
{joinU}
GROUP BY x.IdRepartidor, {exprNombre}, x.FormaPago, x.EsCambio, CASE WHEN x.IdPedido IS NULL THEN 0 ELSE 1 END", cnn)
            { CommandTimeout = 60 };

            using (cmd)
            {
                // Each parameter is bound under the same condition that put its placeholder into
                // the SQL text.
                if (cols_IdTienda) cmd.Parameters.AddWithValue("@tienda", idTienda);
                if (pagoIdCaja) cmd.Parameters.AddWithValue("@caja", idCaja.Value);
                // The lower bound is bound in three shapes: the full instant, its date and its
                // time of day. Whichever form the shift predicate names is therefore present.
                if (desde.HasValue && ventasFecha)
                {
                    cmd.Parameters.AddWithValue("@FechaHoraInicioOperacion", desde.Value);
                    cmd.Parameters.AddWithValue("@FechaInicioOperacion", desde.Value.Date);
                    cmd.Parameters.AddWithValue("@HoraInicioOperacion", desde.Value.TimeOfDay);
                }
                if (hasta.HasValue && ventasFecha)
                {
                    cmd.Parameters.AddWithValue("@FechaHoraTope", hasta.Value);
                    cmd.Parameters.AddWithValue("@FechaTope", hasta.Value.Date);
                    cmd.Parameters.AddWithValue("@HoraTope", hasta.Value.TimeOfDay);
                }
                if (porApertura)
                    cmd.Parameters.AddWithValue("@AperturaTurno", aperturaId.Value);
                // Boundary sale ids come from FronteraDelTurno and are bound only when that call
                // returned them.
                if (fron.HasValue) cmd.Parameters.AddWithValue("@IdVentaFrontera", fron.Value);
                if (fronFin.HasValue) cmd.Parameters.AddWithValue("@IdVentaFronteraFin", fronFin.Value);

                using (var rd = cmd.ExecuteReader())
                {
                    while (rd.Read())
                    {
                        // Null aggregates map to zero or false; a null person id stays null,
                        // meaning no person was linked.
                        destino.Add(new DesgloseRepartidorCalculo.CobroRepartidor
                        {
                            IdRepartidor = rd["IdRepartidor"] != DBNull.Value
                                           ? Convert.ToInt32(rd["IdRepartidor"]) : (int?)null,
                            Nombre = rd["Nombre"]?.ToString() ?? string.Empty,
                            FormaPago = rd["FormaPago"]?.ToString() ?? DesgloseRepartidorCalculo.SinForma,
                            EsEfectivo = rd["EsEfectivo"] != DBNull.Value && Convert.ToInt32(rd["EsEfectivo"]) == 1,
                            Importe = rd["Importe"] == DBNull.Value ? 0m : Convert.ToDecimal(rd["Importe"]),
                            Pedidos = rd["Pedidos"] == DBNull.Value ? 0 : Convert.ToInt32(rd["Pedidos"]),
                            EsCambio = rd["EsCambio"] != DBNull.Value && Convert.ToInt32(rd["EsCambio"]) == 1,
                            DePedido = rd["DePedido"] != DBNull.Value && Convert.ToInt32(rd["DePedido"]) == 1
                        });
                    }
                }
            }
        }

        // ------------------------------------------------------------------

        private static void LeerMovimientos(SqlConnection cnn, int? aperturaId,
            List<DesgloseRepartidorCalculo.MovimientoRepartidor> destino, List<string> avisos)
        {
            // Movements are read only per opening. Without one, the list stays empty and no
            // warning is added.
            if (!aperturaId.HasValue)
                return;
            // Without the person column nothing can be attributed, so the reader warns and returns
            // with no rows.
            if (!Col(cnn, "movimientos_caja", "id_repartidor"))
            {
                avisos.Add("Los retiros e incrementos NO se repartieron por persona: esta " +
                    "base no tiene la columna movimientos_caja.id_repartidor (V274). Las " +
                    "cifras de «Fondo corte» y «Entregado corte» salen en cero aunque el " +
                    "corte sí haya tenido movimientos.");
                return;
            }

            // Con el libro ÚNICO de caja activo, este apartado por persona sigue leyendo
            // movimientos_caja, que el espejo no rellena con el repartidor: se avisa.
            if (IxriZo.Cajas.FuenteLibroCaja.Disponible(cnn))
                avisos.Add("Esta caja lee el libro ÚNICO de caja, pero el apartado por " +
                    "persona lee movimientos_caja (el espejo no guarda de quién es cada " +
                    "movimiento). Si «Fondo corte» no cuadra contra los Retiros del " +
                    "desglose, es aquí.");

            string exprNombre = ExprNombreUsuario(cnn, "u");
            string joinU = exprNombre == "''" ? string.Empty : "LEFT JOIN dbo.Usuarios u ON u.IdUsuario = mc.id_repartidor";
            bool tieneForma = Col(cnn, "movimientos_caja", "id_forma_pago");
            bool tieneOrigen = Col(cnn, "movimientos_caja", "origen_documento");
            bool tieneCob = Col(cnn, "movimientos_caja", "es_cobranza");
            bool tieneMotivo = Col(cnn, "movimientos_caja", "motivo");
            // Missing optional columns are selected as typed NULLs, so the reader below always
            // finds the same column names.
            string selFormaMov = tieneForma ? "mc.id_forma_pago" : "CAST(NULL AS INT)";
            string selOrigen = tieneOrigen ? "mc.origen_documento" : "CAST(NULL AS NVARCHAR(50))";
            string selCob = tieneCob ? "mc.es_cobranza" : "CAST(NULL AS BIT)";
            string selMotivo = tieneMotivo ? "mc.motivo" : "CAST(NULL AS NVARCHAR(255))";

            // El retiro automático del Corte Z se excluye: si no, abulta el fondo de
            // cada persona. Si falta la columna se avisa en vez de excluir en silencio.
            string excluirCorteZ = string.Empty;
            // With motivo present, the Corte Z exclusion uses it, plus origen when that exists.
            // With only origen, a literal empty motive takes motivo's place. With neither, the
            // withdrawal stays in the totals and a warning says so.
            if (tieneMotivo)
                excluirCorteZ = IxriZo.Cajas.CajaService.ExcluirRetiroCorteZ("mc.motivo",
                    tieneOrigen ? "mc.origen_documento" : null);
            else if (tieneOrigen)
                excluirCorteZ = IxriZo.Cajas.CajaService.ExcluirRetiroCorteZ("''",
                    "mc.origen_documento");
            else
                avisos.Add("No se pudo excluir el retiro automático del Corte Z (esta base " +
                    "no tiene movimientos_caja.motivo): «Fondo corte» puede venir inflado " +
                    "por el total del cajón.");
            // In the origen-only case just the origen-based exclusion can be built above, so this
            // extra warning is added alongside it.
            if (!tieneMotivo && tieneOrigen)
                avisos.Add("Esta base no tiene movimientos_caja.motivo: el retiro automático " +
                    "de los cortes ANTERIORES a esta versión no se puede excluir del " +
                    "«Fondo corte».");

            // Reads one row per Retiro, Incremento or Devuelto movement of the opening; no
            // grouping is done in SQL.
            string sql = $@"
SELECT mc.id_repartidor  AS IdRepartidor,
       {exprNombre}          AS Nombre,
       mc.tipo_movimiento AS Tipo,
       {selFormaMov}            AS IdFormaPago,
       {selMotivo}        AS Motivo,
       {selOrigen}        AS Origen,
       {selCob}         AS EsCobranza,
       mc.monto           AS Monto
FROM dbo.movimientos_caja mc
{joinU}
WHERE mc.apertura_id = @ap
  AND mc.tipo_movimiento IN (@ret, @inc, @dev){excluirCorteZ}";

            using (var cmd = new SqlCommand(sql, cnn) { CommandTimeout = 60 })
            {
                cmd.Parameters.AddWithValue("@ap", aperturaId.Value);
                cmd.Parameters.AddWithValue("@ret", "Retiro");
                cmd.Parameters.AddWithValue("@inc", "Incremento");
                cmd.Parameters.AddWithValue("@dev", "Devuelto");
                // Atribución de forma por nombre embebido en el motivo — el MISMO catálogo
                // y motor que el Resumen del corte. El catálogo se carga UNA VEZ.
                var formasCatalogo = IxriZo.Cajas.CajaService.ObtenerCatalogoFormasPago(cnn, null);
                // The form catalog was loaded before this reader opened because, by default, a
                // connection cannot run another command while a reader is open on it.
                using (var rd = cmd.ExecuteReader())
                {
                    while (rd.Read())
                    {
                        // The stored form id is null when the column is missing or the value is
                        // empty.
                        int? idForma = rd["IdFormaPago"] != DBNull.Value
                                       ? Convert.ToInt32(rd["IdFormaPago"]) : (int?)null;
                        string motivo = rd["Motivo"] == DBNull.Value ? null : rd["Motivo"]?.ToString();
                        string origen = rd["Origen"] == DBNull.Value ? null : rd["Origen"]?.ToString();
                        bool? esCobranza = rd["EsCobranza"] != DBNull.Value
                                           ? Convert.ToBoolean(rd["EsCobranza"]) : (bool?)null;
                        // The form and cash flag come from AtribuirForma, given the stored form id
                        // and the name NombreEmbebidoEnMotivo extracts from the motive. Its third
                        // value is discarded.
                        var (forma, esEfectivo, _) = IxriZo.Cajas.CorteCajaCalculo.AtribuirForma(
                            idForma, IxriZo.Cajas.CorteCajaCalculo.NombreEmbebidoEnMotivo(motivo), formasCatalogo);

                        destino.Add(new DesgloseRepartidorCalculo.MovimientoRepartidor
                        {
                            IdRepartidor = rd["IdRepartidor"] != DBNull.Value
                                           ? Convert.ToInt32(rd["IdRepartidor"]) : (int?)null,
                            Nombre = rd["Nombre"]?.ToString() ?? string.Empty,
                            TipoMovimiento = rd["Tipo"]?.ToString() ?? string.Empty,
                            FormaPago = forma,
                            EsEfectivo = esEfectivo,
                            EsCobranzaDeclarado = esCobranza,
                            Origen = origen,
                            Motivo = motivo,
                            Monto = rd["Monto"] == DBNull.Value ? 0m : Convert.ToDecimal(rd["Monto"])
                        });
                    }
                }
            }
        }

        /// <summary>
        /// Lo FIADO de la caja, por persona. La suma de los renglones es la misma
        /// cifra de crédito del corte y de la pestaña «Ventas a crédito»
        /// (CajaService.CreditoOtorgadoDelTurno).
        /// El repartidor se toma de PedidoRepartidor (a quién se le dio el
        /// pedido) y, si el pedido no tiene fila, del usuario de la venta CUANDO
        /// ADEMÁS ES REPARTIDOR.
        /// </summary>
        private static void LeerCredito(SqlConnection cnn, int idTienda, int? idCaja, int? aperturaId,
            DateTime? desde,
            IEnumerable<CreditoOtorgadoCalculo.Renglon> creditoPorVenta,
            List<DesgloseRepartidorCalculo.CreditoRepartidor> destino, List<string> avisos)
        {
            // La misma cifra que muestra el corte y la pestaña Ventas, sin repetir la
            // consulta: el llamador del desglose ya pudo llevar ese cálculo y traerlo.
            var renglonesCorte = creditoPorVenta ?? IxriZo.Cajas.CajaService
                .CreditoOtorgadoDelTurno(cnn, idTienda, idCaja, desde, aperturaId).Renglones;
            // The credit total call above is outside this method's try, so its failure reaches
            // Obtener's handler. Null rows and zero-credit rows are dropped, and an empty list
            // ends the reader with nothing added.
            var renglones = renglonesCorte.Where(x => x != null && x.Credito != 0).ToList();
            if (renglones.Count == 0) return;

            // Maps a sale id to its resolved person and display name. Sales absent from the map
            // are attributed to no one.
            var repPorVenta = new Dictionary<int, (int? Id, string Nombre)>();
            try
            {
                bool tienePR = Tab(cnn, "PedidoRepartidor") && Col(cnn, "PedidoRepartidor", "IdVenta");
                bool ventaEsRep = Col(cnn, "Ventas", "IdUsuario") && Col(cnn, "Usuarios", "EsRepartidor");
                // Without either link, every credit row falls under the unassigned key built
                // below.
                if (!tienePR && !ventaEsRep)
                {
                    avisos.Add("Lo FIADO no se repartió por persona (esta base no liga las ventas con un repartidor): " +
                               "sale completo en el renglón del mostrador.");
                }
                else
                {
                    string re = tienePR
                        ? "(SELECT TOP 1 pr.IdUsuario FROM dbo.PedidoRepartidor pr\r\n" +
                          "                              WHERE pr.IdVenta = ve.IdVenta ORDER BY pr.Activo DESC, pr.IdPedidoRepartidor DESC)"
                        : "CAST(NULL AS INT)";
                    string ve = ventaEsRep
                        ? "(SELECT TOP 1 uc.IdUsuario FROM dbo.Usuarios uc\r\n" +
                          "                              WHERE uc.IdUsuario = ve.IdUsuario AND ISNULL(uc.EsRepartidor, 0) = 1)"
                        : "CAST(NULL AS INT)";
                    // Same precedence as in LeerCobros: the assigned person first, then the sale's
                    // own user if that user is flagged as a delivery person.
                    string repEfectivo = tienePR && ventaEsRep ? $"COALESCE({re}, {ve})" : (tienePR ? re : ve);
                    string exprNombreRep = ExprNombreUsuario(cnn, "u");
                    string joinU = exprNombreRep == "''" ? string.Empty : "LEFT JOIN dbo.Usuarios u ON u.IdUsuario = x.IdRepartidor";
                    // Distinct ids are queried 900 at a time. For example, 2000 distinct sales run
                    // three queries of 900, 900 and 200.
                    foreach (var lote in EnLotes(renglones.Select(x => x.IdVenta).Distinct(), 900))
                    {
                        // Ids are integers formatted straight into the IN list. A sale not found
                        // in Ventas returns no row and stays out of the map.
                        var cmd = new SqlCommand($@"
WITH x AS (
    SELECT ve.IdVenta, {repEfectivo} AS IdRepartidor
    FROM dbo.Ventas ve
    WHERE ve.IdVenta IN ({string.Join(",", lote)})
)
SELECT x.IdVenta, x.IdRepartidor, {exprNombreRep} AS Nombre
FROM x
{joinU}", cnn)
                        { CommandTimeout = 60 };
                        using (cmd)
                            using (var rd = cmd.ExecuteReader())
                                while (rd.Read())
                                {
                                    int idv = Convert.ToInt32(rd["IdVenta"]);
                                    // A NULL person here means the sale was found but neither link
                                    // applied.
                                    repPorVenta[idv] = (rd["IdRepartidor"] != DBNull.Value
                                                        ? Convert.ToInt32(rd["IdRepartidor"]) : (int?)null,
                                                       rd["Nombre"]?.ToString() ?? string.Empty);
                                }
                    }
                }
            }
            catch (Exception ex)
            {
                // A failure partway through keeps whatever earlier batches already put in the map;
                // only the remaining sales fall to the unassigned row.
                AppLogger.Debug("[DesgloseRepartidorService.LeerCredito] " + ex.Message);
                avisos.Add("No se pudo saber de quién fue lo FIADO de este corte (" + ex.Message +
                           "): sale completo en el renglón del mostrador.");
            }

            // Rows are merged by person and form label, ignoring case. Example: credits of 100 and
            // 50 for user 7 labelled "Crédito" and "crédito" become one row with Importe 150 and
            // Ventas 2.
            var porRep = new Dictionary<string, DesgloseRepartidorCalculo.CreditoRepartidor>(StringComparer.OrdinalIgnoreCase);
            foreach (var c in renglones)
            {
                (int? Id, string Nombre) rep;
                int? id = null;
                string nom = string.Empty;
                if (repPorVenta.TryGetValue(c.IdVenta, out rep))
                { id = rep.Id; nom = rep.Nombre; }
                // Blank form labels default to "Crédito", so they merge with explicitly labelled
                // credit rows.
                string forma = string.IsNullOrWhiteSpace(c.FormaPago) ? "Crédito" : c.FormaPago.Trim();
                // The key is "U7|Crédito" for a known person and "?|Crédito" for no person; the U
                // prefix keeps person keys apart from "?".
                string key = (id.HasValue ? "U" + id.Value : "?") + "|" + forma;
                DesgloseRepartidorCalculo.CreditoRepartidor fila;
                if (!porRep.TryGetValue(key, out fila))
                {
                    fila = new DesgloseRepartidorCalculo.CreditoRepartidor { IdRepartidor = id, Nombre = nom, FormaPago = forma };
                    porRep[key] = fila;
                }
                // Ventas counts credit rows, one per renglon.
                fila.Importe += c.Credito;
                fila.Ventas++;
            }
            destino.AddRange(porRep.Values);
        }

        /// <summary>IN (...) con demasiados valores truena: se trocea.</summary>
        private static IEnumerable<List<int>> EnLotes(IEnumerable<int> ids, int tam)
        {
            // Lazy iterator; no batch is built until the caller enumerates.
            var lote = new List<int>(tam);
            foreach (int id in ids)
            {
                lote.Add(id);
                // A fresh list is started after each yield, so a batch already handed out is not
                // changed by later ids.
                if (lote.Count >= tam) { yield return lote; lote = new List<int>(tam); }
            }
            // Emits the trailing partial batch; empty input yields no batch at all.
            if (lote.Count > 0) yield return lote;
        }

        private static void LeerComprometidos(SqlConnection cnn, int idTienda, int? idCaja,
            List<DesgloseRepartidorCalculo.ComprometidoRepartidor> destino)
        {
            // Committed amounts exist only through assignments, so without the table the list
            // stays empty.
            if (!Tab(cnn, "PedidoRepartidor")) return;

            // COMPROMETIDO por repartidor: los $ repartidos (PedidoRepartidor Activo = 1)
            // que cumplen el predicado de pedido comprometido. No se descuenta lo ya
            // cobrado por pedido.
            var ctx = IxriZo.Consultas.PedidoComprometidoSql.Resolver(cnn);
            // The resolved context supplies the committed predicate, the detail table name and
            // which filters apply. When it is unavailable, nothing is read.
            if (!ctx.Disponible) return;

            var cond = new List<string> { "pr.Activo = 1", IxriZo.Consultas.PedidoComprometidoSql.PredicadoComprometido(ctx, "p") };
            if (ctx.TieneTienda) cond.Add("p.IdTienda = @tienda");
            // The box filter needs both the column and a requested box; the parameter is bound
            // under the same test.
            if (ctx.TieneCaja && idCaja.HasValue) cond.Add("p.IdCaja = @caja");

            string exprNombre = ExprNombreUsuario(cnn, "u");
            string joinU = exprNombre == "''" ? string.Empty : "LEFT JOIN dbo.Usuarios u ON u.IdUsuario = pr.IdUsuario";
            // Uses the order's Total unless it is null or zero, in which case the detail sum is
            // used. Example: Total 0 with details 2 × 50 and 1 × 30 gives 130; Total 200 gives 200
            // whatever the details say.
            string importe = Col(cnn, "Pedidos", "Total")
                ? "ISNULL(NULLIF(p.Total, 0), det.SumaDetalle)"
                : "det.SumaDetalle";

            // OUTER APPLY keeps orders without detail rows, giving them SumaDetalle 0. Results are
            // grouped by the assigned user from PedidoRepartidor.
            var cmd = new SqlCommand($@"
SELECT pr.IdUsuario   AS IdRepartidor,
       {exprNombre}       AS Nombre,
       COUNT(*)       AS Pedidos,
       SUM({importe}) AS Importe
FROM dbo.PedidoRepartidor pr
INNER JOIN dbo.Pedidos p ON p.IdPedido = pr.IdPedido
OUTER APPLY (SELECT ISNULL(SUM(ISNULL(d.Cantidad,0) * ISNULL(d.PrecioUnitario,0)), 0) AS SumaDetalle
             FROM dbo.{ctx.TablaDetalle} d WHERE d.IdPedido = p.IdPedido) det
{joinU}
WHERE {string.Join(" AND ", cond)}
GROUP BY pr.IdUsuario, {exprNombre}", cnn)
            { CommandTimeout = 60 };

            using (cmd)
            {
                if (ctx.TieneTienda) cmd.Parameters.AddWithValue("@tienda", idTienda);
                if (ctx.TieneCaja && idCaja.HasValue) cmd.Parameters.AddWithValue("@caja", idCaja.Value);
                using (var rd = cmd.ExecuteReader())
                {
                    while (rd.Read())
                    {
                        destino.Add(new DesgloseRepartidorCalculo.ComprometidoRepartidor
                        {
                            IdRepartidor = rd["IdRepartidor"] != DBNull.Value
                                           ? Convert.ToInt32(rd["IdRepartidor"]) : (int?)null,
                            Nombre = rd["Nombre"]?.ToString() ?? string.Empty,
                            Pedidos = rd["Pedidos"] == DBNull.Value ? 0 : Convert.ToInt32(rd["Pedidos"]),
                            Importe = rd["Importe"] == DBNull.Value ? 0m : Convert.ToDecimal(rd["Importe"])
                        });
                    }
                }
            }
        }

        /// <summary>
        /// Expresión SQL del nombre a mostrar: Usuarios.Nombre y, si viene vacío,
        /// Usuarios.Usuario — según las columnas que tenga la base. Sólo va a la
        /// vista: las llaves del cálculo siguen siendo los ids.
        /// </summary>
        private static string ExprNombreUsuario(SqlConnection cnn, string alias)
        {
            bool cols_nombre = Col(cnn, "Usuarios", "Nombre");
            bool cols_usuario = Col(cnn, "Usuarios", "Usuario");
            // Example: a Nombre of only spaces trims to '', NULLIF turns that into NULL, and
            // Usuario is shown instead.
            if (cols_nombre && cols_usuario) return $"ISNULL(NULLIF(LTRIM(RTRIM({alias}.Nombre)), ''), {alias}.Usuario)";
            if (cols_nombre) return $"ISNULL(LTRIM(RTRIM({alias}.Nombre)), '')";
            if (cols_usuario) return $"ISNULL(LTRIM(RTRIM({alias}.Usuario)), '')";
            // This constant is the marker callers compare against to drop their Usuarios join.
            return "''";
        }

        /// <summary>
        /// COL_LENGTH gives NULL when either the table or the column is missing; names are
        /// qualified with dbo. Any exception also counts as absent.
        /// </summary>
        private static bool Col(SqlConnection cnn, string tabla, string columna)
        {
            try
            {
                using (var cmd = new SqlCommand(
                    "SELECT CASE WHEN COL_LENGTH(@t, @c) IS NULL THEN 0 ELSE 1 END", cnn))
                {
                    cmd.Parameters.AddWithValue("@t", "dbo." + tabla);
                    cmd.Parameters.AddWithValue("@c", columna);
                    return Convert.ToInt32(cmd.ExecuteScalar() ?? 0) == 1;
                }
            }
            catch { return false; }
        }

        /// <summary>
        /// OBJECT_ID with type 'U' matches user tables only, so a view with that name reads as
        /// missing; errors read as missing too.
        /// </summary>
        private static bool Tab(SqlConnection cnn, string tabla)
        {
            try
            {
                using (var cmd = new SqlCommand(
                    "SELECT CASE WHEN OBJECT_ID(@t, N'U') IS NULL THEN 0 ELSE 1 END", cnn))
                {
                    cmd.Parameters.AddWithValue("@t", "dbo." + tabla);
                    return Convert.ToInt32(cmd.ExecuteScalar() ?? 0) == 1;
                }
            }
            catch { return false; }
        }
    }
}
