/*
 * Reads the figures for a cash-register close from SQL Server, with each query shaped to the
 * columns this installation's database actually has. Each Obtener method opens its own connection
 * and checks tables and columns with ColExisteRep or ObjectIdExiste. Most of them splice the
 * period and register filters from FiltroPeriodoVentas and FiltroCaja into the SQL, then add the
 * matching parameters with AddParamsPeriodo and AddParamsCaja on that same command, so the text
 * and its parameters must stay paired. The static payment-form helpers work on a connection,
 * transaction or command supplied by the caller. SqlReintegrosFormaPagoDoc also adds parameters to
 * that command while it builds its SQL.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Microsoft.Data.SqlClient;
using IxriZo.Core.Cajas;
using IxriZo.Core.Impresion;
using IxriZo.Helpers;

namespace IxriZo.Cajas
{
    public sealed partial class CierreCajaReport
    {
        /// <summary>Desglose de IVA del turno por tasa, con los avisos de lo que no se pudo leer.</summary>
        internal sealed class DesgloseIva
        {
            /// <summary>
            /// Starts empty and is never null, so a breakdown with no rates reads as an empty list.
            /// </summary>
            public List<RenglonIva> Renglones = new();
            /// <summary>
            /// Messages for the parts of the breakdown that could not be read; empty when
            /// everything was read.
            /// </summary>
            public List<string> Avisos = new();
            public bool HayDevoluciones;
        }

        /// <summary>Un renglón del desglose de IVA: lo vendido y lo devuelto con una tasa.</summary>
        internal sealed class RenglonIva
        {
            /// <summary>
            /// A null rate is passed unchanged to TasaIvaCorte.Rotulo to build the label.
            /// </summary>
            public decimal? Tasa;
            public decimal BaseVendida, IvaVendido, BaseDevuelta, IvaDevuelto;
            /// <summary>
            /// Net base is sold minus returned: 1,000.00 sold and 200.00 returned gives 800.00. It
            /// goes negative if returns exceed sales in the shift.
            /// </summary>
            public decimal BaseNeta => BaseVendida - BaseDevuelta;
            /// <summary>
            /// The same subtraction applies to the tax: 160.00 sold and 32.00 returned nets 128.00.
            /// </summary>
            public decimal IvaNeto => IvaVendido - IvaDevuelto;
            public string Rotulo => TasaIvaCorte.Rotulo(Tasa);
        }

        /// <summary>Las columnas que hay en la base para leer la forma de pago por documento.</summary>
        internal sealed record EsquemaFormaPagoDoc(bool PagosMonto, bool PagosImporte, bool PagosTipo,
            bool PagosFecha, bool PagosIdPago, bool PagosEsCobranza, bool VentasCancelada, bool FormasPagoClave,
            bool MovInvDocumento, bool MovCajaDocumento, bool MovCajaCaja)
        {
            /// <summary>Si Pagos trae algún importe que leer.</summary>
            public bool HayPagos => PagosMonto || PagosImporte;

            /// <summary>El importe del pago: Monto manda, Importe si Monto es nulo.</summary>
            public string ExprMonto => PagosMonto && PagosImporte ? "COALESCE(p.Monto, p.Importe, 0)"
                : PagosMonto ? "ISNULL(p.Monto, 0)" : "ISNULL(p.Importe, 0)";
        }

        /// <summary>Las claves del catálogo de formas de pago; vacío si la base no las guarda.</summary>
        internal static Dictionary<int, string> LeerClavesFormaPagoDoc(SqlConnection cnn, SqlTransaction? tx, EsquemaFormaPagoDoc e)
        {
            // Returned empty rather than null when the catalog has no Clave column, so ClaveDesde
            // passes an empty string for every form.
            var claves = new Dictionary<int, string>();
            if (!e.FormasPagoClave) return claves;
            // ISNULL turns a missing key into an empty string. The optional tx lets this read run
            // inside the caller's transaction.
            using var cmd = new SqlCommand("SELECT IdFormaPago, Clave = ISNULL(Clave, '') FROM dbo.FormasPago", cnn, tx);
            using var rd = cmd.ExecuteReader();
            while (rd.Read()) claves[Convert.ToInt32(rd["IdFormaPago"])] = rd["Clave"].ToString() ?? "";
            return claves;
        }

        /// <summary>La clave con la que se imprime cada forma (la numérica si el catálogo no la trae).</summary>
        internal static Func<int, string> ClaveDesde(Dictionary<int, string> claves)
            => id => FormaPagoDocumento.ClaveDe(id, claves.TryGetValue(id, out var c) ? c : string.Empty);

        /// <summary>La forma de pago de crédito del negocio, si el catálogo la marca.</summary>
        private static int? FormaCreditoPorOmision(SqlConnection cnn, SqlTransaction? tx)
        {
            // Returns null without querying the table when the catalog has no column that could
            // mark credit forms.
            if (!ColExisteRep(cnn, "FormasPago", "CreditoClientes")) return null;
            // When several forms are marked, the one with the lowest IdFormaPago wins.
            using var cmd = new SqlCommand(
                "SELECT TOP 1 IdFormaPago FROM dbo.FormasPago WHERE ISNULL(CreditoClientes, 0) = 1 ORDER BY IdFormaPago", cnn, tx);
            object? v = cmd.ExecuteScalar();
            // When no form is marked, the result is null rather than an exception.
            return v == null || v == DBNull.Value ? null : Convert.ToInt32(v);
        }

        /// <summary>Los cobros (IdVenta, IdFormaPago, Monto) agrupados por documento, en el orden leído.</summary>
        internal static Dictionary<int, List<FormaPagoDocumento.Cobro>> LeerCobrosPorDocumento(SqlCommand cmd)
        {
            // Keyed by IdVenta. Each list keeps rows in reader order, so the ORDER BY of the
            // caller's command decides the order within a document.
            var cobros = new Dictionary<int, List<FormaPagoDocumento.Cobro>>();
            using var rd = cmd.ExecuteReader();
            while (rd.Read())
            {
                // Rows without a sale or a form cannot be placed and are skipped. A null Monto is
                // kept as a 0 charge instead.
                if (rd["IdVenta"] == DBNull.Value || rd["IdFormaPago"] == DBNull.Value) continue;
                int id = Convert.ToInt32(rd["IdVenta"]);
                // The first row of a document creates its list; later rows append to it.
                if (!cobros.TryGetValue(id, out var lista)) cobros[id] = lista = new List<FormaPagoDocumento.Cobro>();
                lista.Add(new FormaPagoDocumento.Cobro(Convert.ToInt32(rd["IdFormaPago"]),
                    rd["Monto"] == DBNull.Value ? 0m : Convert.ToDecimal(rd["Monto"])));
            }
            // Only the reader is disposed here; the command remains the caller's.
            return cobros;
        }

        /// <summary>
        /// Los reintegros de caja de las devoluciones, por documento y forma: los movimientos
        /// de caja con origen @OrigenDev dentro del periodo @d–@h; cada venta va como parámetro
        /// (@v0, @v1…) de <paramref name="cmd"/>.
        /// </summary>
        internal static string SqlReintegrosFormaPagoDoc(EsquemaFormaPagoDoc e, SqlCommand cmd, List<int> idVentas, bool porCaja)
        {
            // Each distinct id becomes its own parameter on cmd as a side effect, so the returned
            // SQL can only run on that same command. For example, ids 7, 7, 9 give "@v0,@v1" with
            // @v0 = 7 and @v1 = 9.
            string ids = string.Join(",", idVentas.Distinct().Select((id, i) => { cmd.Parameters.AddWithValue("@v" + i, id); return "@v" + i; }));
            // The register filter is added only when requested and the table has id_caja. In that
            // case the caller must also add @IdCajaF; @OrigenDev, @d and @h are needed in every
            // case.
            string caja = porCaja && e.MovCajaCaja ? " AND mc.id_caja = @IdCajaF" : string.Empty;
            // ABS makes each refund positive whatever sign it was stored with. Ordering by
            // document and then date keeps each document's refunds in time order for
            // LeerCobrosPorDocumento.
            return $@"
SELECT IdVenta = mc.id_documento, IdFormaPago = mc.id_forma_pago, Monto = ABS(ISNULL(mc.monto, 0))
FROM dbo.movimientos_caja mc
WHERE mc.origen_documento = @OrigenDev AND mc.id_forma_pago IS NOT NULL
  AND mc.fecha BETWEEN @d AND @h AND mc.id_documento IN ({ids}){caja}
ORDER BY mc.id_documento, mc.fecha";
        }
        /// <summary>Cuántas ventas, cancelaciones, devoluciones y facturas tuvo el turno.</summary>
        private (int NumVentas, int NumEliminaciones, int NumDevoluciones, int NumFacturas) ObtenerResumenOperaciones(
            DateTime desde, DateTime hasta, int? idCaja, int? idTienda, string folioIni, string folioFin)
        {
            // Each counter stays 0 for any part the database cannot answer.
            int ventas = 0, eliminadas = 0, devoluciones = 0, facturas = 0;
            using var cnn = SqlConnectionFactory.OpenNew(nameof(ObtenerResumenOperaciones));
            // Without a Cancelada column, every sale counts as live and none as cancelled.
            bool tieneCancel = ColExisteRep(cnn, "Ventas", "Cancelada");
            // One pass counts both groups: 10 sales in range with 2 marked Cancelada = 1 give
            // Vivas 8 and Canceladas 2.
            using (var cmd = new SqlCommand($@"
SELECT Vivas = SUM(CASE WHEN {(tieneCancel ? "ISNULL(v.Cancelada,0)" : "0")} = 0 THEN 1 ELSE 0 END),
       Canceladas = SUM(CASE WHEN {(tieneCancel ? "ISNULL(v.Cancelada,0)" : "0")} = 0 THEN 0 ELSE 1 END)
FROM dbo.Ventas v
WHERE 1 = 1{FiltroPeriodoVentas(ColExisteRep(cnn, "Ventas", "Hora"), "v")}{FiltroCaja(cnn, "Ventas", "v", idCaja, idTienda)}", cnn))
            {
                // This overload also receives the folio range along with the dates.
                AddParamsPeriodo(cmd, folioIni, folioFin, desde, hasta);
                AddParamsCaja(cmd, idCaja, idTienda);
                using var rd = cmd.ExecuteReader();
                // SUM over no rows returns NULL, which the DBNull checks below turn into 0.
                if (rd.Read())
                {
                    ventas = rd["Vivas"] == DBNull.Value ? 0 : Convert.ToInt32(rd["Vivas"]);
                    eliminadas = rd["Canceladas"] == DBNull.Value ? 0 : Convert.ToInt32(rd["Canceladas"]);
                }
            }
            // Returns come from ObtenerDevolucionesTurno on its own connection. The count taken is
            // its Renglones value, not Cantidad or Total.
            var dev = ObtenerDevolucionesTurno(desde, hasta, idCaja, idTienda);
            devoluciones = dev.Renglones;
            // Invoices are counted only when the table and its Fecha column exist, and by date
            // alone, not by folio.
            if (ObjectIdExiste(cnn, "Facturas") && ColExisteRep(cnn, "Facturas", "Fecha"))
            {
                using var cmd = new SqlCommand(
                    "SELECT COUNT(*) FROM dbo.Facturas f WHERE f.Fecha BETWEEN @Desde AND @Hasta" + FiltroCaja(cnn, "Facturas", "f", idCaja, idTienda), cnn);
                cmd.Parameters.AddWithValue("@Desde", desde);
                cmd.Parameters.AddWithValue("@Hasta", hasta);
                AddParamsCaja(cmd, idCaja, idTienda);
                // The ?? 0 covers a null scalar result.
                facturas = Convert.ToInt32(cmd.ExecuteScalar() ?? 0);
            }
            return (ventas, eliminadas, devoluciones, facturas);
        }

        /// <summary>Artículos vendidos en el turno (Articulo, Cantidad, Total y los totales generales).</summary>
        private DataTable ObtenerArticulosVendidos(DateTime desde, DateTime hasta, int? idCaja, int? idTienda)
        {
            var tabla = new DataTable();
            using var cnn = SqlConnectionFactory.OpenNew(nameof(ObtenerArticulosVendidos));
            bool tieneCancel = ColExisteRep(cnn, "Ventas", "Cancelada");
            // Window sums are computed over the grouped rows before TOP trims them, so
            // TotalGeneral, CantGeneral and Renglones cover every article even when only the first
            // Tope rows come back. For example, 150 articles with a Tope of 100 give 100 rows,
            // each carrying Renglones = 150. Articulo falls back to the article id as text when no
            // catalog row matches.
            using var cmd = new SqlCommand($@"
SELECT TOP {CorteAgrupadorSql.Tope} Articulo = ISNULL(a.Descripcion, CAST(d.IdArticulo AS nvarchar(20))),
       Cantidad = SUM(ISNULL(d.Cantidad,0)), Total = SUM(ISNULL(d.Total,0)),
       TotalGeneral = SUM(SUM(ISNULL(d.Total,0))) OVER (),
       CantGeneral  = SUM(SUM(ISNULL(d.Cantidad,0))) OVER (),
       Renglones    = COUNT(*) OVER ()
FROM dbo.DetalleVentas d
JOIN dbo.Ventas v ON v.IdVenta = d.IdVenta
LEFT JOIN dbo.Articulos a ON a.IdArticulo = d.IdArticulo
WHERE 1 = 1{FiltroPeriodoVentas(ColExisteRep(cnn, "Ventas", "Hora"), "v")}{(tieneCancel ? " AND ISNULL(v.Cancelada,0) = 0" : "")}{FiltroCaja(cnn, "Ventas", "v", idCaja, idTienda)}
GROUP BY d.IdArticulo, a.Descripcion
ORDER BY SUM(ISNULL(d.Total,0)) DESC", cnn);
            AddParamsPeriodo(cmd, desde, hasta);
            AddParamsCaja(cmd, idCaja, idTienda);
            // Leaves the table empty, not null, when nothing matched.
            using (var da = new SqlDataAdapter(cmd)) da.Fill(tabla);
            return tabla;
        }

        /// <summary>Las ventas del turno por grupo del agrupador; si no se puede armar, la sección lleva el motivo.</summary>
        private SeccionAgrupadaCorte ObtenerVentasPorAgrupador(AgrupadorPropuesta agrupador, string titulo, string plural,
            DateTime desde, DateTime hasta, int? idCaja, int? idTienda)
        {
            var filas = new DataTable();
            using var cnn = SqlConnectionFactory.OpenNew(nameof(ObtenerVentasPorAgrupador));
            // Armar returns null and a reason when this grouping cannot be built on this database.
            string? sql = CorteAgrupadorSql.Armar(cnn, agrupador, FiltroPeriodoVentas(ColExisteRep(cnn, "Ventas", "Hora"), "v"),
                FiltroCaja(cnn, "Ventas", "v", idCaja, idTienda), ColExisteRep(cnn, "Ventas", "Cancelada"), out string motivo);
            if (sql != null)
            {
                using var cmd = new SqlCommand(sql, cnn);
                AddParamsPeriodo(cmd, desde, hasta);
                AddParamsCaja(cmd, idCaja, idTienda);
                using var da = new SqlDataAdapter(cmd);
                da.Fill(filas);
            }
            // Without SQL, the section keeps an empty table and carries the reason as Aviso; with
            // SQL, Aviso is null.
            return new SeccionAgrupadaCorte
            {
                Titulo = titulo, Plural = plural, Agrupador = agrupador, Filas = filas,
                Aviso = sql == null ? motivo : null
            };
        }

        /// <summary>Las devoluciones del turno según el libro de inventario; sin libro, el aviso.</summary>
        private static DevolucionesCorte ObtenerDevolucionesTurno(DateTime desde, DateTime hasta, int? idCaja, int? idTienda)
        {
            // Static and on its own connection, so ObtenerResumenOperaciones can call it while its
            // own connection is still open.
            using var cnn = SqlConnectionFactory.OpenNew(nameof(ObtenerDevolucionesTurno));
            string? sql = CorteAgrupadorSql.ArmarDevoluciones(cnn, idCaja, idTienda, out string motivo);
            // When no ledger query can be built, the result has zero quantity, zero total, zero
            // rows and the reason.
            if (sql == null) return new DevolucionesCorte(0m, 0m, 0, motivo);
            using var cmd = new SqlCommand(sql, cnn);
            // @dDev and @hDev are this query's own period parameters; AddParamsPeriodo is not used
            // here.
            cmd.Parameters.AddWithValue("@dDev", desde);
            cmd.Parameters.AddWithValue("@hDev", hasta);
            AddParamsCaja(cmd, idCaja, idTienda);
            using var rd = cmd.ExecuteReader();
            // No result row means no returns. Otherwise the row becomes the quantity, total and
            // row count, with no warning.
            if (!rd.Read()) return DevolucionesCorte.Ninguna;
            return new DevolucionesCorte(Convert.ToDecimal(rd["Cantidad"]), Convert.ToDecimal(rd["Total"]),
                Convert.ToInt32(rd["Renglones"]), null);
        }

        /// <summary>Los retiros o incrementos del turno, uno por renglón (Hora, FormaPago, Monto, Folio, Motivo).</summary>
        private static DataTable ObtenerMovimientosDetalle(string tipo, DateTime desde, DateTime hasta,
            int? idCaja, int? idTienda, int? aperturaId)
        {
            var tabla = new DataTable();
            using var cnn = SqlConnectionFactory.OpenNew(nameof(ObtenerMovimientosDetalle));
            // Without id_forma_pago, FormaPago comes back as an empty string and FormasPago is not
            // joined.
            bool conForma = ColExisteRep(cnn, "movimientos_caja", "id_forma_pago");
            // An opening id takes precedence. Otherwise the register filter applies only when a
            // register is given and the table has id_caja. Otherwise only the type and dates
            // filter the rows.
            string filtro = aperturaId.HasValue ? " AND mc.apertura_id = @IdApertura"
                : idCaja.HasValue && ColExisteRep(cnn, "movimientos_caja", "id_caja") ? " AND mc.id_caja = @IdCaja" : string.Empty;
            // CONVERT style 108 gives hh:mm:ss and varchar(5) keeps hh:mm, for example 14:37.
            // Folio is always an empty string here.
            using var cmd = new SqlCommand($@"
SELECT Hora = CONVERT(varchar(5), mc.fecha, 108),
       FormaPago = {(conForma ? "ISNULL(fp.Nombre, '')" : "''")},
       Monto = ISNULL(mc.monto, 0), Folio = '', Motivo = ISNULL(mc.motivo, '')
FROM dbo.movimientos_caja mc{(conForma ? " LEFT JOIN dbo.FormasPago fp ON fp.IdFormaPago = mc.id_forma_pago" : "")}
WHERE mc.tipo_movimiento = @Tipo AND mc.fecha BETWEEN @Desde AND @Hasta{filtro}
ORDER BY mc.fecha", cnn);
            cmd.Parameters.AddWithValue("@Tipo", tipo);
            cmd.Parameters.AddWithValue("@Desde", desde);
            cmd.Parameters.AddWithValue("@Hasta", hasta);
            // Parameters mirror the branch chosen for filtro. A non-empty filtro with no opening
            // id can only be the register filter, so idCaja has a value.
            if (aperturaId.HasValue) cmd.Parameters.AddWithValue("@IdApertura", aperturaId.Value);
            else if (filtro.Length > 0) cmd.Parameters.AddWithValue("@IdCaja", idCaja!.Value);
            using (var da = new SqlDataAdapter(cmd)) da.Fill(tabla);
            return tabla;
        }

        /// <summary>Tickets con descuento, lo rebajado y lo que se cobró de ellos; null si la base no guarda descuento.</summary>
        private (int Cantidad, decimal Monto, decimal MontoNeto)? ObtenerDescuentosTurno(DateTime desde, DateTime hasta, int? idCaja, int? idTienda)
        {
            using var cnn = SqlConnectionFactory.OpenNew(nameof(ObtenerDescuentosTurno));
            // Returns null rather than zeros when discounts are not stored, so the caller can tell
            // missing data apart from a shift with no discounts.
            if (!ColExisteRep(cnn, "Ventas", "Descuento")) return null;
            bool tieneCancel = ColExisteRep(cnn, "Ventas", "Cancelada");
            // Only tickets with Descuento > 0 are counted, and MontoNeto sums those tickets'
            // Total. For example, 3 tickets rebated 50.00 in all and charged 900.00 give (3,
            // 50.00, 900.00).
            using var cmd = new SqlCommand($@"
SELECT Cantidad = COUNT(*), Monto = ISNULL(SUM(v.Descuento), 0), MontoNeto = ISNULL(SUM(ISNULL(v.Total,0)), 0)
FROM dbo.Ventas v
WHERE ISNULL(v.Descuento, 0) > 0{FiltroPeriodoVentas(ColExisteRep(cnn, "Ventas", "Hora"), "v")}{(tieneCancel ? " AND ISNULL(v.Cancelada,0) = 0" : "")}{FiltroCaja(cnn, "Ventas", "v", idCaja, idTienda)}", cnn);
            AddParamsPeriodo(cmd, desde, hasta);
            AddParamsCaja(cmd, idCaja, idTienda);
            using var rd = cmd.ExecuteReader();
            // An aggregate without GROUP BY still returns one row; when nothing matched, COUNT is
            // 0 and the ISNULLs give 0.
            if (!rd.Read()) return null;
            return (Convert.ToInt32(rd["Cantidad"]), Convert.ToDecimal(rd["Monto"]), Convert.ToDecimal(rd["MontoNeto"]));
        }

        /// <summary>La parte de restaurante del turno; la arma CorteRestauranteSql.</summary>
        private CorteRestauranteDatos? ObtenerRestaurante(DateTime desde, DateTime hasta, int? idCaja, int? idTienda)
        {
            using var cnn = SqlConnectionFactory.OpenNew(nameof(ObtenerRestaurante));
            // CorteRestauranteSql receives the two filter fragments plus a callback that adds
            // their parameters to a command.
            return CorteRestauranteSql.Leer(cnn, FiltroPeriodoVentas(ColExisteRep(cnn, "Ventas", "Hora"), "v"),
                FiltroCaja(cnn, "Ventas", "v", idCaja, idTienda),
                cmd => { AddParamsPeriodo(cmd, desde, hasta); AddParamsCaja(cmd, idCaja, idTienda); });
        }
    }
}

