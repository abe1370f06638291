/*
 * Records and cancels returns of purchased goods to a supplier against one purchase, inside SQL
 * Server transactions. Read helpers rebuild what each purchase line cost and how much of it the
 * inventory ledger (movimientos_inventario) already shows as returned, net of cancellations; the
 * plan types decide from that what may move. Registrar opens a connection and transaction and
 * hands off to RegistrarEnTrx, which writes one stock exit per line and a credit to the supplier
 * account, and for a cash refund also the cash-drawer income and its offsetting charge. Cancelar
 * reverses one return: it picks which return by folio, puts stock back into the warehouses it
 * left, charges the supplier again and restores the purchase's pending balance. Several queries
 * first check whether optional columns or tables exist and adapt their SQL to match.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using Microsoft.Data.SqlClient;
using IxriZo.Clientes;
using IxriZo.Cajas;
using IxriZo.Consultas;
using IxriZo.Core.Compras;
using IxriZo.CuentasPorPagar;
using IxriZo.Diagnostico;
using IxriZo.Helpers;
using IxriZo.Inventario;
using IxriZo.Proveedores;
using IxriZo.Servicios;

namespace IxriZo.Compras
{
    /// <summary>
    /// Devuelve al proveedor mercancía que SÍ se le había comprado:
    ///
    ///  · SALE del almacén con un renglón de salida que apunta a la compra.
    ///  · Se le ABONA al proveedor en su cuenta.
    ///  · El importe es el costo al que se recibió esa mercancía en la
    ///    compra, no el precio de lista.
    ///
    /// La decisión de cuánto se puede devolver vive en
    /// <see cref="DevolucionProveedorPlan"/>.
    /// </summary>
    public static class DevolucionProveedorService
    {
        /// <summary>
        /// Las partidas de la compra con la cantidad ya devuelta. Lo
        /// comprado sale de <c>DetalleCompras</c> y lo devuelto del
        /// kardex, neto de las cancelaciones de devolución.
        ///
        /// El costo unitario es el que tuvo la partida en ESTA compra,
        /// ajustado por el factor de descuento del documento.
        /// </summary>
        public static List<DevolucionProveedorPlan.LineaComprada> LineasDeLaCompra(
            int idCompra, SqlConnection cnn, SqlTransaction? trx = null)
        {
            // Starts empty, so the early exit and the failure path both hand back a list the
            // planner reads as nothing bought.
            List<DevolucionProveedorPlan.LineaComprada> lineas = new();
            // A non-positive id returns the empty list without touching the database.
            if (idCompra <= 0) return lineas;

            try
            {
                // One row per article. Costo is the quantity-weighted average of the line totals:
                // rows of 3 units totalling 30 and 2 units totalling 24 give 54 / 5 = 10.8. When
                // totals or quantities sum to zero, it falls back to the largest unit price.
                // YaDevuelto adds this purchase's kardex rows with origin Compra whose type is
                // outside the listed set, then subtracts rows with origin CancelacionDevolucion
                // whose type is inside it, so 5 returned and 2 cancelled gives 3.
                const string SqlRecibido = @"
SELECT d.IdArticulo,
       SUM(d.Cantidad)                       AS Comprado,
       CASE WHEN SUM(ISNULL(d.Total, 0)) > 0 AND SUM(d.Cantidad) > 0
            THEN SUM(ISNULL(d.Total, 0)) / SUM(d.Cantidad)
            ELSE MAX(ISNULL(d.PrecioUnitario, 0)) END AS Costo,
       ISNULL((SELECT SUM(mi.cantidad)
                 FROM dbo.movimientos_inventario mi
                WHERE mi.id_documento     = @c
                  AND mi.origen_documento = @origen
                  AND mi.id_articulo      = d.IdArticulo
                  AND mi.tipo_movimiento NOT IN ('C','D','P','E','I')), 0)
     - ISNULL((SELECT SUM(mi.cantidad)
                 FROM dbo.movimientos_inventario mi
                WHERE mi.id_documento     = @c
                  AND mi.origen_documento = @origenCancel
                  AND mi.id_articulo      = d.IdArticulo
                  AND mi.tipo_movimiento IN ('C','D','P','E','I')), 0) AS YaDevuelto
FROM dbo.DetalleCompras d
WHERE d.IdCompra = @c
GROUP BY d.IdArticulo";

                // Both commands share the caller's connection and optional transaction, so inside
                // Registrar or Cancelar the reads see rows that transaction has already written.
                using (SqlCommand cmd = new SqlCommand(SqlRecibido, cnn, trx))
                {
                    cmd.Parameters.AddWithValue("@c", idCompra);
                    // These origin strings must match what RegistrarEnTrx and Cancelar write into
                    // the kardex, or returned and cancelled quantities would not be counted.
                    cmd.Parameters.AddWithValue("@origen", "Compra");
                    cmd.Parameters.AddWithValue("@origenCancel", "CancelacionDevolucion");
                    using (SqlDataReader r = cmd.ExecuteReader())
                    {
                        // The reader passes column 3 (YaDevuelto) before column 2 (Costo), so the
                        // arguments follow the record's constructor order rather than the SELECT
                        // order. GetDecimal expects these columns to arrive as SQL decimals.
                        while (r.Read())
                            lineas.Add(new DevolucionProveedorPlan.LineaComprada(
                                r.GetInt32(0), r.GetDecimal(1), r.GetDecimal(3), r.GetDecimal(2)));
                    }

                    // La mercancía vuelve por su costo neto del descuento del
                    // documento, igual que el abono al proveedor.
                    using (SqlCommand c = new SqlCommand(@"
SELECT ISNULL(c.Total, 0), ISNULL((SELECT SUM(ISNULL(d.Total, 0)) FROM dbo.DetalleCompras d WHERE d.IdCompra = c.IdCompra), 0)
FROM dbo.Compras c WHERE c.IdCompra = @c", cnn, trx))
                    {
                        c.Parameters.AddWithValue("@c", idCompra);
                        using (SqlDataReader r = c.ExecuteReader())
                        {
                            // With no header row for the purchase, the costs stay as read, without
                            // the document adjustment.
                            if (r.Read())
                            {
                                // The factor is derived from the document total compared with the
                                // sum of its line totals.
                                decimal factor = DescuentoProveedor.FactorDevolucion(
                                    Convert.ToDecimal(r.GetValue(0)),
                                    Convert.ToDecimal(r.GetValue(1)));
                                // A factor of exactly 1 leaves the list untouched. Any other value
                                // replaces each element with a copy whose unit cost is scaled; for
                                // example, 0.9 turns the 10.8 average into 9.72.
                                if (factor != 1m)
                                    for (int i = 0; i < lineas.Count; i++)
                                        lineas[i] = lineas[i] with
                                        {
                                            CostoUnitario = lineas[i].CostoUnitario * factor
                                        };
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Lo que no se pueda leer se deja fuera; nada de "todo
                // devuelto" falso.
                AppLogger.Warn($"[DevolucionProveedorService.LineasDeLaCompra] {ex.Message}");
                // Clearing drops any lines read before the failure, so a partial read never
                // reaches the planner looking like a smaller purchase.
                lineas.Clear();
            }
            return lineas;
        }

        /// <summary>
        /// Las líneas «crudas» de la compra para calcular el crédito
        /// fiscal del abono: cantidad, subtotal, IVA, IEPS y total por
        /// artículo. El cálculo vive en
        /// <see cref="DesgloseCreditoProveedor.DeDevolucion"/>.
        /// </summary>
        internal static List<LineaFiscalCompra> LineasFiscalesDeLaCompra(
            int idCompra, SqlConnection cnn, SqlTransaction? trx = null)
        {
            List<LineaFiscalCompra> lineas = new();
            // A non-positive id yields no fiscal lines.
            if (idCompra <= 0) return lineas;

            // La columna Ieps no existe en todas las bases; si no está,
            // vale cero.
            bool tieneIeps;
            // COL_LENGTH returns NULL for an absent column, so the check yields 0 or 1. The result
            // only chooses between two fixed SQL fragments, never caller text.
            using (SqlCommand existe = new SqlCommand(
                "SELECT CASE WHEN COL_LENGTH('dbo.DetalleCompras','Ieps') IS NULL THEN 0 ELSE 1 END",
                cnn, trx))
                tieneIeps = Convert.ToInt32(existe.ExecuteScalar() ?? 0) == 1;

            // Unlike LineasDeLaCompra, this reads every detail row without grouping and without a
            // try/catch. A database error propagates to the caller, and Registrar and Cancelar
            // then roll back their whole transaction.
            using (SqlCommand cmd = new SqlCommand($@"
SELECT ISNULL(d.IdArticulo, 0), ISNULL(d.Subtotal, 0), ISNULL(d.IVA, 0), {(tieneIeps ? "ISNULL(d.Ieps, 0)" : "CAST(0 AS DECIMAL(18,4))")},
       ISNULL(d.Total, 0)
FROM dbo.DetalleCompras d
WHERE d.IdCompra = @c", cnn, trx))
            {
                cmd.Parameters.AddWithValue("@c", idCompra);
                // Convert.ToInt32 and Convert.ToDecimal accept whatever numeric SQL type the
                // columns carry, and ISNULL in the query has already replaced NULLs with zero.
                using (SqlDataReader r = cmd.ExecuteReader())
                    while (r.Read())
                        lineas.Add(new LineaFiscalCompra(
                            Convert.ToInt32(r.GetValue(0)),
                            Convert.ToDecimal(r.GetValue(1)),
                            Convert.ToDecimal(r.GetValue(2)),
                            Convert.ToDecimal(r.GetValue(3)),
                            Convert.ToDecimal(r.GetValue(4))));
            }
            return lineas;
        }

        /// <summary>
        /// El almacén donde se recibió la mercancía. La columna
        /// <c>IdAlmacen</c> de <c>DetalleCompras</c> no existe en todas
        /// las bases; a falta de ella se toma el almacén del kardex de la
        /// propia compra.
        /// </summary>
        public static int AlmacenDeLaCompra(int idCompra, SqlConnection cnn, SqlTransaction? trx = null)
        {
            // Zero means no warehouse was found. Callers get it for a bad id, for no data, and for
            // any error.
            if (idCompra <= 0) return 0;
            try
            {
                // The detail column is preferred when the schema has it; the first detail line by
                // Linea with a positive warehouse wins.
                if (MovimientosClientesService.ColumnaExiste("DetalleCompras", "IdAlmacen", trx))
                {
                    using (SqlCommand c = new SqlCommand(
                        "SELECT TOP 1 IdAlmacen FROM dbo.DetalleCompras WHERE IdCompra = @c AND IdAlmacen IS NOT NULL ORDER BY Linea",
                        cnn, trx))
                    {
                        c.Parameters.AddWithValue("@c", idCompra);
                        object? v = c.ExecuteScalar();
                        // NULL, DBNull, or a zero or negative value falls through to the kardex
                        // lookup instead of being returned.
                        if (v != null && v != DBNull.Value && Convert.ToInt32(v) > 0)
                            return Convert.ToInt32(v);
                    }
                }
                // Fallback: the warehouse of the earliest kardex movement (lowest id) that this
                // purchase wrote with origin Compra and one of the two listed types.
                using (SqlCommand c = new SqlCommand(@"
SELECT TOP 1 mi.id_almacen
FROM dbo.movimientos_inventario mi
WHERE mi.id_documento = @c AND mi.origen_documento = @origen AND mi.tipo_movimiento IN ('C','E')
ORDER BY mi.id", cnn, trx))
                {
                    c.Parameters.AddWithValue("@c", idCompra);
                    c.Parameters.AddWithValue("@origen", "Compra");
                    object? v = c.ExecuteScalar();
                    return v == null || v == DBNull.Value ? 0 : Convert.ToInt32(v);
                }
            }
            catch (Exception ex)
            {
                // Errors are logged at debug level and reported as 0, the same as finding no
                // warehouse.
                AppLogger.Debug($"[DevolucionProveedorService.AlmacenDeLaCompra] {ex.Message}");
                return 0;
            }
        }

        /// <summary>
        /// A light row for a list of the supplier's purchases; Renglon is its display text.
        /// </summary>
        public readonly record struct CompraDelProveedor(
            int IdCompra, string Folio, DateTime Fecha, decimal Total)
        {
            /// <summary>
            /// Joins folio, day/month/year date and the total with two decimals in invariant
            /// culture, so 1234.5 renders as 1,234.50 regardless of the machine's regional
            /// settings.
            /// </summary>
            public string Renglon =>
                $"{Folio} · {Fecha:dd/MM/yyyy} · {Total.ToString("N2", CultureInfo.InvariantCulture)}";
        }

        /// <summary>
        /// Las compras vigentes DE UN PROVEEDOR contra las que se puede
        /// devolver, con el candado de cuentas por pagar aplicado.
        /// </summary>
        public static List<CompraDelProveedor> ComprasDelProveedor(int idProveedor, SqlConnection cnn)
        {
            List<CompraDelProveedor> compras = new();
            // A null connection or a non-positive supplier id returns an empty list without
            // querying.
            if (idProveedor <= 0 || cnn == null) return compras;

            // The accounts-payable restriction is resolved once against this connection. Its
            // Compras fragment is appended as text to the WHERE clause.
            ClausulasCxP candado = CandadoCxP.Armar().Resolver(cnn);
            // Las compras canceladas no se devuelven.
            using (SqlCommand cmd = new SqlCommand($@"
SELECT TOP 300 c.IdCompra, ISNULL(c.Folio, N'') AS Folio, c.Fecha, ISNULL(c.Total, 0) AS Total
FROM dbo.Compras c
WHERE c.IdProveedor = @p AND ISNULL(c.Cancelada, 0) = 0{candado.Compras}
ORDER BY c.Fecha DESC, c.IdCompra DESC", cnn))
            {
                // Only the 300 newest purchases, by date and then id, are listed; older ones
                // cannot be picked here. There is no try/catch, so query errors reach the caller.
                cmd.CommandTimeout = 30;
                cmd.Parameters.AddWithValue("@p", idProveedor);
                using (SqlDataReader r = cmd.ExecuteReader())
                    while (r.Read())
                    {
                        int id = r.GetInt32(0);
                        // A blank folio is replaced by the purchase id, so every row has something
                        // to show.
                        string folio = r.GetString(1).Trim();
                        compras.Add(new CompraDelProveedor(
                            id,
                            folio.Length > 0 ? folio : id.ToString(CultureInfo.InvariantCulture),
                            r.GetDateTime(2),
                            Convert.ToDecimal(r.GetValue(3))));
                    }
                return compras;
            }
        }

        /// <summary>
        /// Clave y nombre de los artículos de la compra.
        /// </summary>
        public static Dictionary<int, (string Clave, string Nombre)> ClaveYNombreDeLaCompra(
            int idCompra, SqlConnection cnn, SqlTransaction? trx = null)
        {
            // Keyed by article id. DISTINCT in the query plus assignment through the indexer keep
            // a single entry per article even if the purchase repeats it.
            Dictionary<int, (string, string)> datos = new();
            if (idCompra <= 0 || cnn == null) return datos;
            try
            {
                using (SqlCommand cmd = new SqlCommand(@"
SELECT DISTINCT a.IdArticulo, ISNULL(a.Clave, N''), ISNULL(a.Nombre, N'')
FROM dbo.DetalleCompras d
JOIN dbo.Articulos a ON a.IdArticulo = d.IdArticulo
WHERE d.IdCompra = @c", cnn, trx))
                {
                    cmd.CommandTimeout = 30;
                    cmd.Parameters.AddWithValue("@c", idCompra);
                    using (SqlDataReader r = cmd.ExecuteReader())
                        while (r.Read())
                            datos[r.GetInt32(0)] = (r.GetString(1).Trim(), r.GetString(2).Trim());
                }
            }
            catch (Exception ex)
            {
                AppLogger.Debug($"[DevolucionProveedorService.ClaveYNombreDeLaCompra] {ex.Message}");
                // On error the partial dictionary is cleared, so callers see either every name or
                // none.
                datos.Clear();
            }
            return datos;
        }

        /// <summary>
        /// El nombre del proveedor. Vacío cuando no se encuentra.
        /// </summary>
        public static string NombreProveedor(
            int idProveedor, SqlConnection cnn, SqlTransaction? trx = null)
        {
            // Invalid input, an unknown supplier (ExecuteScalar returns null) and any error all
            // yield the empty string.
            if (idProveedor <= 0 || cnn == null) return string.Empty;
            try
            {
                using (SqlCommand cmd = new SqlCommand(
                    "SELECT TOP 1 ISNULL(Nombre, N'') FROM dbo.Proveedores WHERE IdProveedor = @p",
                    cnn, trx))
                {
                    cmd.Parameters.AddWithValue("@p", idProveedor);
                    return (cmd.ExecuteScalar()?.ToString() ?? string.Empty).Trim();
                }
            }
            catch (Exception ex)
            {
                AppLogger.Debug($"[DevolucionProveedorService.NombreProveedor] {ex.Message}");
                return string.Empty;
            }
        }

        /// <summary>
        /// Lists active warehouses, treating a NULL Activo as active, sorted by name. Errors are
        /// not caught here.
        /// </summary>
        public static DataTable CatalogoAlmacenes(SqlConnection cnn)
        {
            DataTable dt = new DataTable();
            using (SqlDataAdapter da = new SqlDataAdapter(
                "SELECT IdAlmacen, ISNULL(Nombre,'') AS Nombre FROM dbo.Almacenes WHERE ISNULL(Activo,1) = 1 ORDER BY Nombre", cnn))
            {
                da.Fill(dt);
                return dt;
            }
        }

        /// <summary>
        /// Cuánto de cada artículo de la compra ya salió devuelto, por
        /// almacén, NETO de las cancelaciones de devolución. Con
        /// <paramref name="folio"/> (y la columna <c>folio</c> en el
        /// kardex) se limita a esa devolución.
        ///
        /// La cancelación lo usa para regresar cada pieza al almacén de
        /// donde salió.
        /// </summary>
        public static Dictionary<int, List<CancelacionDevolucionProveedorPlan.DevueltoEnAlmacen>> DevueltoPorAlmacen(
            int idCompra, SqlConnection cnn, SqlTransaction? trx = null, string? folio = null)
        {
            Dictionary<int, List<CancelacionDevolucionProveedorPlan.DevueltoEnAlmacen>> porArticulo = new();
            if (idCompra <= 0) return porArticulo;
            // Filtering by folio needs both a non-blank folio and the kardex folio column. If
            // either is absent, the totals cover every return of the purchase.
            bool porFolio = !string.IsNullOrWhiteSpace(folio) &&
                            ReporteFiltros.ColExiste(cnn, "movimientos_inventario", "folio", trx);
            // The netting uses the same origin and type rules as LineasDeLaCompra, but grouped by
            // article and warehouse. Ordering by the newest movement id within each article puts
            // the warehouse with the latest activity first in that article's list.
            using (SqlCommand cmd = new SqlCommand($@"
SELECT mi.id_articulo,
       mi.id_almacen,
       SUM(CASE WHEN mi.origen_documento = @origen       AND mi.tipo_movimiento NOT IN ('C','D','P','E','I') THEN mi.cantidad
                WHEN mi.origen_documento = @origenCancel AND mi.tipo_movimiento IN ('C','D','P','E','I')     THEN -mi.cantidad
                ELSE 0 END) AS Neto
FROM dbo.movimientos_inventario mi
WHERE mi.id_documento = @c AND mi.origen_documento IN (@origen, @origenCancel){(porFolio ? " AND mi.folio = @folio" : "")}
GROUP BY mi.id_articulo, mi.id_almacen
ORDER BY mi.id_articulo, MAX(mi.id) DESC", cnn, trx))
            {
                cmd.Parameters.AddWithValue("@c", idCompra);
                if (porFolio)
                    cmd.Parameters.AddWithValue("@folio", folio!.Trim());
                cmd.Parameters.AddWithValue("@origen", "Compra");
                cmd.Parameters.AddWithValue("@origenCancel", "CancelacionDevolucion");
                using (SqlDataReader r = cmd.ExecuteReader())
                    while (r.Read())
                    {
                        // Rows without an article or a warehouse are skipped. Nets of zero or
                        // below are kept as they come.
                        if (r.IsDBNull(0) || r.IsDBNull(1)) continue;
                        int art = Convert.ToInt32(r.GetValue(0));
                        int alm = Convert.ToInt32(r.GetValue(1));
                        decimal neto = r.IsDBNull(2) ? 0m : Convert.ToDecimal(r.GetValue(2));
                        // Creates the article's list the first time it appears and appends to it
                        // afterwards, so each list keeps the query order.
                        if (!porArticulo.TryGetValue(art, out var lista))
                            porArticulo[art] = lista = new List<CancelacionDevolucionProveedorPlan.DevueltoEnAlmacen>();
                        lista.Add(new CancelacionDevolucionProveedorPlan.DevueltoEnAlmacen(alm, neto));
                    }
                return porArticulo;
            }
        }

        /// <summary>
        /// El aviso que da <see cref="DevolucionProveedorPlan.AvisoRenglonSinImpuesto"/>
        /// comparando el total del documento contra la suma de sus
        /// renglones.
        /// </summary>
        public static string AvisoRenglonSinImpuesto(
            int idCompra, SqlConnection cnn, SqlTransaction? trx = null)
        {
            // A non-positive id, like an unknown purchase, gives an empty warning.
            if (idCompra <= 0) return string.Empty;
            try
            {
                using (SqlCommand cmd = new SqlCommand(@"
SELECT ISNULL(c.Total, 0) AS TotalDoc,
       ISNULL((SELECT SUM(ISNULL(d.Total, 0)) FROM dbo.DetalleCompras d WHERE d.IdCompra = c.IdCompra), 0) AS SumaRen
FROM dbo.Compras c
WHERE c.IdCompra = @c", cnn, trx))
                {
                    cmd.Parameters.AddWithValue("@c", idCompra);
                    using (SqlDataReader r = cmd.ExecuteReader())
                    {
                        if (!r.Read()) return string.Empty;
                        decimal totalDoc = r.IsDBNull(0) ? 0m : Convert.ToDecimal(r.GetValue(0));
                        decimal suma = r.IsDBNull(1) ? 0m : Convert.ToDecimal(r.GetValue(1));
                        // Both sums go to the plan, which decides whether a warning applies and
                        // its text.
                        return DevolucionProveedorPlan.AvisoRenglonSinImpuesto(totalDoc, suma);
                    }
                }
            }
            catch (Exception ex)
            {
                AppLogger.Debug($"[DevolucionProveedorService.AvisoRenglonSinImpuesto] {ex.Message}");
                return string.Empty;
            }
        }

        /// <summary>
        /// Lo que todavía se le debe al proveedor de la compra, del
        /// campo <c>SaldoPendiente</c>. <c>null</c> si no se conoce
        /// (columna ausente, compra no encontrada).
        /// </summary>
        public static decimal? AdeudoDeLaCompra(int idCompra, SqlConnection cnn)
        {
            // null means the debt is unknown, as distinct from a real balance of 0.
            if (idCompra <= 0) return null;
            try
            {
                // Without the SaldoPendiente column the debt cannot be known, so the result is
                // null.
                if (!ReporteFiltros.ColExiste(cnn, "Compras", "SaldoPendiente")) return null;
                // When the purchase table has a store column, the franchise restriction is
                // appended to the query. A purchase outside that restriction is then not found and
                // yields null.
                string cf = ReporteFiltros.CandadoFranquicia(
                    ReporteFiltros.ColExiste(cnn, "Compras", "IdTienda") ? "c.IdTienda" : null);
                using (SqlCommand cmd = new SqlCommand(
                    "SELECT ISNULL(c.SaldoPendiente, ISNULL(c.Total, 0)) FROM dbo.Compras c WHERE c.IdCompra = @c" + cf,
                    cnn))
                {
                    cmd.Parameters.AddWithValue("@c", idCompra);
                    object? v = cmd.ExecuteScalar();
                    // A NULL balance falls back to the purchase total, and a negative balance is
                    // clamped, so -5 becomes 0.
                    return v == null || v == DBNull.Value
                        ? (decimal?)null
                        : Math.Max(0m, Convert.ToDecimal(v));
                }
            }
            catch (Exception ex)
            {
                AppLogger.Debug($"[DevolucionProveedorService.AdeudoDeLaCompra] {ex.Message}");
                return null;
            }
        }

        /// <summary>
        /// Registra la devolución: una salida del almacén por artículo,
        /// apuntando a la compra, y el abono a la cuenta del proveedor.
        /// </summary>
        /// <returns>El importe abonado a la cuenta del proveedor; 0 si no
        /// se registró nada.</returns>
        public static decimal Registrar(
            int idCompra, int idProveedor, int idAlmacen,
            IReadOnlyList<DevolucionProveedorPlan.LineaADevolver> aDevolver,
            string? referencia, out string motivo,
            out DevolucionProveedorPlan.Plan plan)
        {
            motivo = string.Empty;
            // Outputs start neutral, so every exit leaves a defined message and a plan that does
            // not apply.
            plan = DevolucionProveedorPlan.Plan.No(string.Empty);
            // The id check repeats the other overload's so the same message comes back. The
            // delegated call then discards the generated folio.
            if (idCompra <= 0 || idProveedor <= 0)
            {
                motivo = "Elija la compra contra la que se devuelve. Sin ella no hay con qué comprobar que la mercancía salió de este proveedor ni a qué precio la cobró.";
                return 0m;
            }
            // Sin canal: la mercancía regresa y el importe se abona, sin
            // reintegro qué declarar.
            return Registrar(idCompra, idProveedor, idAlmacen, aDevolver, referencia,
                canal: null, idFormaPagoReintegro: null, out motivo, out plan, out _);
        }

        /// <summary>
        /// Igual que <see cref="Registrar"/>, pero con el canal por el que
        /// regresa el dinero. Con <paramref name="canal"/> en
        /// <see cref="CanalCreditoProveedor.Efectivo"/> hay que llevar
        /// <paramref name="idFormaPagoReintegro"/>: el ingreso a la caja se
        /// escribe en la misma transacción que la devolución.
        /// </summary>
        public static decimal Registrar(
            int idCompra, int idProveedor, int idAlmacen,
            IReadOnlyList<DevolucionProveedorPlan.LineaADevolver> aDevolver,
            string? referencia, CanalCreditoProveedor? canal,
            int? idFormaPagoReintegro, out string motivo,
            out DevolucionProveedorPlan.Plan plan, out string folio)
        {
            motivo = string.Empty;
            folio = string.Empty;
            plan = DevolucionProveedorPlan.Plan.No(string.Empty);
            if (idCompra <= 0 || idProveedor <= 0)
            {
                motivo = "Elija la compra contra la que se devuelve. Sin ella no hay con qué comprobar que la mercancía salió de este proveedor ni a qué precio la cobró.";
                return 0m;
            }

            // A new connection and transaction are opened here. Everything RegistrarEnTrx writes
            // commits or rolls back together.
            using (SqlConnection cnn = SqlConnectionFactory.OpenNew(nameof(Registrar), @"C:\ixrizo-inst\IxriZo\Compras\DevolucionProveedorService.cs"))
            using (SqlTransaction trx = cnn.BeginTransaction())
            {
                try
                {
                    decimal total = RegistrarEnTrx(idCompra, idProveedor, idAlmacen,
                        aDevolver, referencia, cnn, trx, canal, idFormaPagoReintegro,
                        out motivo, out plan, out folio);

                    // A rejected plan has written nothing, but the transaction is still rolled
                    // back and the folio cleared, so the caller never sees a folio for an unsaved
                    // return.
                    if (!plan.Aplica)
                    {
                        trx.Rollback();
                        folio = string.Empty;
                        return 0m;
                    }

                    // Commit happens only after the stock exits, the supplier credit and any cash
                    // entry have all been written.
                    trx.Commit();
                    return total;
                }
                catch (DevolucionProveedorRevertidaException revertida)
                {
                    // DevolucionProveedorRevertidaException is what RegistrarEnTrx throws for
                    // failures found after writing began. Its text is already worded for the user,
                    // so it becomes the motivo and the plan is marked as not applied. The rollback
                    // is wrapped so that a second failure cannot hide the first.
                    try { trx.Rollback(); } catch { /* ya estaba revertida */ }
                    AppLogger.Warn(
                        $"[DevolucionProveedorService] devolución revertida: {revertida.Message}");
                    motivo = revertida.Message;
                    plan = DevolucionProveedorPlan.Plan.No(motivo);
                    folio = string.Empty;
                    return 0m;
                }
                catch (Exception ex)
                {
                    // Any other failure is logged through the UI error channel and turned into a
                    // message stating that nothing was written.
                    try { trx.Rollback(); } catch { /* ya estaba revertida */ }
                    ErroresUi.Registrar("DevolucionProveedorService.Registrar", ex);
                    motivo = "No se pudo registrar la devolución: " + ex.Message +
                             "\n\nNo salió mercancía del almacén ni se le abonó nada al proveedor.";
                    folio = string.Empty;
                    return 0m;
                }
            }
        }

        /// <summary>
        /// Versión SIN transacción propia, para quien ya maneja la suya.
        /// No toca nada cuando el plan no aplica, y lanza si falla algo a
        /// la mitad: quien llama revierte todo su bloque.
        /// </summary>
        public static decimal RegistrarEnTrx(
            int idCompra, int idProveedor, int idAlmacen,
            IReadOnlyList<DevolucionProveedorPlan.LineaADevolver> aDevolver,
            string? referencia,
            SqlConnection cnn, SqlTransaction trx,
            out string motivo, out DevolucionProveedorPlan.Plan plan)
            => RegistrarEnTrx(idCompra, idProveedor, idAlmacen, aDevolver, referencia,
                cnn, trx, canal: null, idFormaPagoReintegro: null,
                out motivo, out plan, out _);

        /// <summary>
        /// The caller owns cnn and trx and must commit or roll back. Validation and the plan run
        /// before any write. After the first write, failures throw, so the caller's rollback undoes
        /// stock, account and cash entries together. Returns the amount credited, or 0 when nothing
        /// was done.
        /// </summary>
        public static decimal RegistrarEnTrx(
            int idCompra, int idProveedor, int idAlmacen,
            IReadOnlyList<DevolucionProveedorPlan.LineaADevolver> aDevolver,
            string? referencia,
            SqlConnection cnn, SqlTransaction trx,
            CanalCreditoProveedor? canal,
            int? idFormaPagoReintegro,
            out string motivo, out DevolucionProveedorPlan.Plan plan,
            out string folio)
        {
            folio = string.Empty;
            motivo = string.Empty;
            // Con canal hacen falta las columnas de folio y canal.
            if (canal.HasValue && !CreditoProveedorRepo.Columnas(cnn, trx))
            {
                // A declared channel is refused on schemas without the folio and channel columns,
                // because the channel could not be stored with the movement.
                motivo = "Esta base todavía no tiene el folio ni el canal de las devoluciones a proveedor (migración V738), así que no se puede registrar por dónde regresa el dinero. Entre a Configuración → Verificar/Reparar tablas y vuelva a intentarlo.";
                plan = DevolucionProveedorPlan.Plan.No(motivo);
                return 0m;
            }
            // The FormaPago channel needs a positive payment-method id. Null or 0 is rejected
            // before anything is written, since the cash income would have no account to enter.
            if (canal == CanalCreditoProveedor.FormaPago &&
                (idFormaPagoReintegro ?? 0) <= 0)
            {
                motivo = "Elija la forma de pago por la que el proveedor regresa el dinero: sin ella, el ingreso no tiene cuenta a la que entrar y el corte no lo contaría.";
                plan = DevolucionProveedorPlan.Plan.No(motivo);
                return 0m;
            }
            // The plan compares the requested lines with what was bought and already returned.
            // Reading through trx means earlier writes in the same transaction are counted.
            plan = DevolucionProveedorPlan.Planear(LineasDeLaCompra(idCompra, cnn, trx), aDevolver);
            if (!plan.Aplica)
            {
                motivo = plan.Motivo;
                return 0m;
            }

            // When no user is logged in, the movements are attributed to user id 1.
            int idUsuario = Program.UsuarioActual?.IdUsuario ?? 1;

            // El documento se folia dentro de la misma transacción de la
            // devolución.
            int cajaFolio = ContextoOperacion.IdCaja ?? 0;
            // An unknown store or cash register becomes 0. A register of 0 is later passed to the
            // cash service as null.
            int tienda    = ContextoOperacion.IdTienda ?? 0;
            string folioDoc = string.Empty;
            // A folio is generated only when the schema can store it; otherwise folioDoc stays
            // empty and every later call receives null in its place. It is drawn on the same
            // connection and transaction, from the series of the 'Devolucion Proveedor' movement
            // type and the current register.
            if (CreditoProveedorRepo.Columnas(cnn, trx))
                folioDoc = new FolioService().GenerarFolioEnTx(
                    cnn, trx, InventarioService.SerieFolioDeTipo("Devolucion Proveedor"), cajaFolio);

            // Writes one stock exit per planned line from the chosen warehouse, with origin Compra
            // and this purchase's id. Its type 'S' lies outside the excluded type list, so
            // LineasDeLaCompra counts it as already returned on the next read.
            foreach (DevolucionProveedorPlan.RenglonDevuelto r in plan.Renglones)
            {
                // Salida del almacén contra la compra.
                InventarioService.RegistrarMovimiento(
                    'S', r.IdArticulo, idAlmacen, r.Cantidad,
                    idCompra, "Compra", idUsuario,
                    string.IsNullOrWhiteSpace(referencia) ? $"Devolución al proveedor (compra {idCompra})" : $"Devolución al proveedor (compra {idCompra}) — {referencia}", trx,
                    null, null, (string?)null, (ConsumoOcurrido?)null,
                    string.IsNullOrEmpty(folioDoc) ? null : folioDoc,
                    null);
            }

            // The fiscal split of the credit is derived from each planned line's amount and the
            // purchase's raw fiscal lines.
            DesgloseCredito desglose = DesgloseCreditoProveedor.DeDevolucion(
                plan.Renglones.Select(x => (x.IdArticulo, x.Importe)),
                LineasFiscalesDeLaCompra(idCompra, cnn, trx));

            // El abono a la cuenta del proveedor; el recibo devuelve el
            // renglón asentado y lo que se le quitó al saldo de la compra.
            ReciboRenglonProveedor recibo = new ReciboRenglonProveedor();
            // The credit is booked as DevolucionMercancia for the plan's amount, and the
            // payment-method id is stored only for FormaPago. The call fills the recibo object
            // with the new row id, the purchase balance before the credit, and how much of that
            // balance the credit consumed.
            MovimientosProveedoresService.RegistrarMovimiento(
                idProveedor, "DevolucionMercancia", plan.ImporteAbono,
                idCompra, null,
                referencia, $"Devolución de mercancía de la compra {idCompra}",
                idUsuario, null, trx, null,
                desglose, true, null, null, null,
                string.IsNullOrEmpty(folioDoc) ? null : folioDoc,
                canal,
                canal == CanalCreditoProveedor.FormaPago ? idFormaPagoReintegro : null,
                recibo);

            // The folio is exposed only now. If a later step throws, the outer Registrar clears it
            // again.
            folio = folioDoc;
            long idMovimiento = recibo.IdMovimiento;
            decimal quitado = recibo.QuitadoAlSaldoDeLaCompra;

            // With a channel, the movement id is needed to link the cash entry and the credit
            // applications. An id of 0 or less aborts the whole transaction through the caller.
            if (canal.HasValue && idMovimiento <= 0)
                throw new DevolucionProveedorRevertidaException(
                    "No se pudo identificar el renglón de la devolución " + folioDoc +
                    " que se acaba de asentar, así que no se puede registrar por dónde regresa el dinero.\n\nNo salió mercancía del almacén ni se le abonó nada al proveedor.");

            // Un reembolso en efectivo no procede mientras la compra tenga
            // saldo pendiente.
            if (canal == CanalCreditoProveedor.FormaPago && quitado > 0m)
                throw new DevolucionProveedorRevertidaException(
                    CreditoDevolucionProveedor.TextoFacturaAbierta(recibo.SaldoDeLaCompraAntes) +
                    "\n\nNo salió mercancía del almacén ni se le abonó nada al proveedor.");

            // Records which invoice absorbed the consumed balance; for other channels, or when
            // nothing was consumed, it writes nothing. It runs after both checks, so nothing is
            // linked for a return that is about to be reverted.
            AnotarLoQueCubreSuFactura(idMovimiento, idCompra, quitado, canal, cnn, trx);

            if (canal == CanalCreditoProveedor.FormaPago)
            {
                // Movement ids above int.MaxValue (2,147,483,647) cannot be carried into the cash
                // entry, so the return is reverted instead.
                if (idMovimiento > int.MaxValue)
                    throw new DevolucionProveedorRevertidaException(
                        $"El renglón de esta devolución ({idMovimiento}) no cabe en el sello del libro de caja, así que el " +
                        "dinero que entrega el proveedor no se puede registrar sin confundirlo con otro documento. Use la nota de crédito o el saldo a favor, y repórtelo a soporte.\n\nNo salió mercancía del almacén ni se le abonó nada al proveedor.");

                // The cash income is written in the same transaction, keyed by the movement id,
                // for the full credited amount and with the payment method chosen for the refund.
                CompraCajaResultado caja = CajaService.AplicarDevolucionProveedorEnCaja(
                    tienda,
                    cajaFolio > 0 ? cajaFolio : (int?)null,
                    idMovimiento,
                    idFormaPagoReintegro!.Value,
                    plan.ImporteAbono,
                    folioDoc, trx);
                // If the cash service declines, the exception undoes every write made so far,
                // including the stock exits and the supplier credit.
                if (!caja.AsientaCaja)
                {
                    throw new DevolucionProveedorRevertidaException(
                        "NO se registró la devolución: el dinero que entrega el proveedor no pudo entrar a la caja. " +
                        MotivoDelDineroQueNoEntro(caja, idFormaPagoReintegro.Value) +
                        "\n\nNo salió mercancía del almacén ni se le abonó nada al proveedor.");
                }

                // El contra-asiento del reembolso: el proveedor ya pagó en
                // dinero lo que se le abonó.
                MovimientosProveedoresService.RegistrarMovimiento(
                    idProveedor, "OtrosCargos", plan.ImporteAbono,
                    null, null,
                    folioDoc, $"Reembolso en efectivo de la devolución {folioDoc} (compra {idCompra})",
                    idUsuario, null, trx, null,
                    null, true, null, null, null, null, null, null, null);
            }
            // Every path that gets this far returns the credited amount. For FormaPago, the
            // OtrosCargos row written just above carries the folio as its reference, which is how
            // ContraAsientoVivo finds it when the return is cancelled.
            return plan.ImporteAbono;
        }

        /// <summary>
        /// Por qué el efectivo que un proveedor regresó no entró a la
        /// caja, con el nombre de la forma de pago.
        /// </summary>
        private static string MotivoDelDineroQueNoEntro(
            CompraCajaResultado planCaja, int idFormaPago)
        {
            // Only the first discard supplies the reason and the name. With no discard, the motive
            // is the enum's default value.
            DescarteCompraCaja? descarte =
                planCaja.Descartes.Count > 0 ? planCaja.Descartes[0] : null;

            // A blank name on the discard falls back to the name looked up by payment-method id.
            string nombre = descarte != null && !string.IsNullOrWhiteSpace(descarte.NombreForma)
                ? descarte.NombreForma
                : FormasPagoFlags.NombreDe(idFormaPago);

            return CreditoDevolucionProveedor.MotivoDineroNoEntro(
                descarte?.Motivo ?? default(MotivoSinAsientoCompra),
                nombre);
        }

        /// <summary>
        /// Guarda contra qué factura se aplicó lo que el abono de la
        /// devolución le quitó al saldo de la compra. Solo para los
        /// canales de crédito.
        /// </summary>
        private static void AnotarLoQueCubreSuFactura(
            long idMovimiento, int idCompra, decimal absorbe,
            CanalCreditoProveedor? canal,
            SqlConnection cnn, SqlTransaction? trx)
        {
            // Nothing is linked without a movement id, a purchase, or a positive amount to apply.
            if (idMovimiento <= 0 || idCompra <= 0 || absorbe <= 0m) return;
            // Only the NotaCredito channel gets past this check.
            if (canal != CanalCreditoProveedor.NotaCredito &&
                canal != CanalCreditoProveedor.NotaCredito) return;

            // The application is stored against document type COMPRA. AplicacionesDelCredito reads
            // these rows back when the return is cancelled.
            CreditoProveedorRepo.AplicarEnTx(idMovimiento, "COMPRA", idCompra, absorbe, cnn, trx);
        }

        // ──────────────────────────────────────────────────────────────
        // Las devoluciones de la compra que declararon su canal
        // ──────────────────────────────────────────────────────────────

        /// <summary>
        /// Las devoluciones de una compra todavía sin cancelar que SÍ
        /// declararon por dónde regresó el dinero. Dentro de una
        /// transacción los renglones se leen con candado.
        /// </summary>
        public static List<DevolucionConCanal> DevolucionesConCanal(
            int idCompra, SqlConnection cnn, SqlTransaction? trx = null)
        {
            List<DevolucionConCanal> devoluciones = new List<DevolucionConCanal>();
            // Schemas without the folio and channel columns, a null connection or a bad id give an
            // empty list. Cancelar treats that as a return with no declared channel.
            if (idCompra <= 0 || cnn == null || !CreditoProveedorRepo.Columnas(cnn, trx))
                return devoluciones;

            // Optional columns are checked so the SQL references only what exists: Activo for soft
            // deletes and IdFormaPagoReintegro for the refund method.
            bool tieneBajaLogica = ReporteFiltros.ColExiste(
                cnn, "MovimientosProveedores", "Activo", trx);
            bool tieneIdFormaPago = ReporteFiltros.ColExiste(
                cnn, "MovimientosProveedores", "IdFormaPagoReintegro", trx);

            string filtroBajaLogica = tieneBajaLogica
                ? " AND ISNULL(mp.Activo, 1) = 1" : string.Empty;

            // Builds the IN list from the letters the channel enum maps to, each written as an N''
            // literal.
            string letras = string.Join(", ", new[]
                {
                    CanalCreditoProveedor.NotaCredito,
                    CanalCreditoProveedor.FormaPago,
                    CanalCreditoProveedor.NotaCredito
                }.Select(c => "N'" + CreditoDevolucionProveedor.LetraDe(c) + "'"));

            // The cancelled-row condition comes from the repository and is negated. An empty
            // string means the schema cannot tell, and no filter is added.
            string excluyeCancelada = CreditoProveedorRepo.CanceladaSql("mp", cnn, trx);
            string filtroCancelado = excluyeCancelada.Length > 0
                ? " AND NOT " + excluyeCancelada : string.Empty;

            // Inside a transaction the rows are read with UPDLOCK and HOLDLOCK. A concurrent
            // cancellation of the same purchase then waits until this transaction ends instead of
            // acting on the same return.
            string lpc = trx != null ? " WITH (UPDLOCK, HOLDLOCK)" : string.Empty;

            using (SqlCommand cmd = new SqlCommand($@"
SELECT mp.IdMovimientoProveedor, mp.Folio, mp.CanalCredito,
       {(tieneIdFormaPago ? "mp.IdFormaPagoReintegro" : "CAST(NULL AS INT)")} AS IdFormaPagoReintegro,
       CAST(ISNULL(mp.Monto, 0) AS DECIMAL(18,2)) AS Monto
FROM dbo.MovimientosProveedores mp{lpc}
WHERE mp.IdCompra = @c
  AND mp.Concepto = @dev
  AND mp.Folio IS NOT NULL
  AND UPPER(LTRIM(RTRIM(ISNULL(mp.CanalCredito, N'')))) IN ({letras}){filtroBajaLogica}{filtroCancelado}
ORDER BY mp.Fecha DESC, mp.IdMovimientoProveedor DESC", cnn, trx))
            {
                // Only rows of concept DevolucionMercancia that have a folio and one of the
                // recognised channel letters qualify, newest first.
                cmd.CommandTimeout = 30;
                cmd.Parameters.AddWithValue("@c", idCompra);
                cmd.Parameters.AddWithValue("@dev", "DevolucionMercancia");

                // GetInt64 requires the id column to be bigint, and GetDecimal relies on the CAST
                // to DECIMAL(18,2) in the query. CanalDeLetra turns the stored letter back into
                // the enum.
                using (SqlDataReader r = cmd.ExecuteReader())
                    while (r.Read())
                        devoluciones.Add(new DevolucionConCanal(
                            IdMovimientoProveedor: r.GetInt64(0),
                            Folio: r.IsDBNull(1) ? string.Empty : r.GetString(1).Trim(),
                            Canal: CreditoDevolucionProveedor.CanalDeLetra(
                                r.IsDBNull(2) ? null : r.GetString(2)),
                            IdFormaPagoReintegro: r.IsDBNull(3) ? (int?)null
                                : Convert.ToInt32(r.GetValue(3)),
                            Monto: r.GetDecimal(4)));
            }

            return devoluciones;
        }

        /// <summary>
        /// A qué documentos se aplicó el crédito de una devolución.
        /// </summary>
        private static List<CancelacionDevolucionProveedorPlan.AplicacionCredito> AplicacionesDelCredito(
            long idMovimientoProveedor, SqlConnection cnn, SqlTransaction trx)
        {
            List<CancelacionDevolucionProveedorPlan.AplicacionCredito> aplicaciones = new();
            // Without the credit columns there are no applications to read, so an empty list is
            // returned.
            if (idMovimientoProveedor <= 0 || !CreditoProveedorRepo.Columnas(cnn, trx))
                return aplicaciones;

            // A locked read, so no new application can be added to this credit while the
            // cancellation decides whether it was spent.
            using (SqlCommand cmd = new SqlCommand(@"
SELECT a.TipoDocumento, a.IdDocumento, CAST(ISNULL(a.ImporteAplicado, 0) AS DECIMAL(18,2))
FROM dbo.DevolucionProveedorAplicaciones a WITH (UPDLOCK, HOLDLOCK)
WHERE a.IdMovimientoProveedor = @id
ORDER BY a.IdDocumento", cnn, trx))
            {
                cmd.CommandTimeout = 30;
                // Typed as BigInt to match the long movement id.
                cmd.Parameters.Add("@id", SqlDbType.BigInt).Value = idMovimientoProveedor;
                using (SqlDataReader r = cmd.ExecuteReader())
                {
                    while (r.Read())
                        aplicaciones.Add(new CancelacionDevolucionProveedorPlan.AplicacionCredito(
                            r.IsDBNull(0) ? string.Empty : r.GetString(0),
                            r.GetInt32(1),
                            r.GetDecimal(2)));
                    return aplicaciones;
                }
            }
        }

        /// <summary>
        /// Lo que una devolución sacó del almacén y sigue sin cancelar,
        /// por artículo. Vacío si el kardex no guarda el folio.
        /// </summary>
        private static Dictionary<int, decimal> LineasVivasDelFolio(
            int idCompra, string folio, SqlConnection cnn, SqlTransaction trx)
        {
            // Returns only the articles whose net quantity is still positive for this folio.
            Dictionary<int, decimal> lineas = new();
            if (idCompra <= 0 || string.IsNullOrWhiteSpace(folio)) return lineas;
            // Without the kardex folio column the result is empty, and ElegirDevolucion reports
            // that it cannot tell what the return moved.
            if (!ReporteFiltros.ColExiste(cnn, "movimientos_inventario", "folio", trx)) return lineas;

            // The same netting as DevueltoPorAlmacen, restricted to one folio and summed over all
            // warehouses.
            using (SqlCommand cmd = new SqlCommand(@"
SELECT mi.id_articulo,
       SUM(CASE WHEN mi.origen_documento = @origen       AND mi.tipo_movimiento NOT IN ('C','D','P','E','I') THEN mi.cantidad
                WHEN mi.origen_documento = @origenCancel AND mi.tipo_movimiento IN ('C','D','P','E','I')     THEN -mi.cantidad
                ELSE 0 END) AS Neto
FROM dbo.movimientos_inventario mi
WHERE mi.id_documento = @c AND mi.origen_documento IN (@origen, @origenCancel) AND mi.folio = @folio
GROUP BY mi.id_articulo", cnn, trx))
            {
                cmd.CommandTimeout = 30;
                cmd.Parameters.AddWithValue("@c", idCompra);
                cmd.Parameters.AddWithValue("@folio", folio.Trim());
                cmd.Parameters.AddWithValue("@origen", "Compra");
                cmd.Parameters.AddWithValue("@origenCancel", "CancelacionDevolucion");
                using (SqlDataReader r = cmd.ExecuteReader())
                {
                    while (r.Read())
                    {
                        if (r.IsDBNull(0)) continue;
                        decimal neto = r.IsDBNull(1) ? 0m : Convert.ToDecimal(r.GetValue(1));
                        // A net of zero or less means that article of the return is already fully
                        // cancelled, so it is left out: 4 out and 4 back in gives 0 and no entry.
                        if (neto <= 0m) continue;
                        lineas[Convert.ToInt32(r.GetValue(0))] = neto;
                    }
                    return lineas;
                }
            }
        }

        /// <summary>
        /// El saldo vivo del contra-asiento del reembolso en dinero de una
        /// devolución: cargos menos abonos con su folio como referencia.
        /// </summary>
        private static decimal ContraAsientoVivo(
            int idProveedor, string folio, SqlConnection cnn, SqlTransaction trx)
        {
            // A missing supplier or folio, or no Referencia or Concepto column, gives 0, which
            // Cancelar treats as no live counter-entry.
            if (idProveedor <= 0 || string.IsNullOrWhiteSpace(folio)) return 0m;
            if (!ReporteFiltros.ColExiste(cnn, "MovimientosProveedores", "Referencia", trx) ||
                !ReporteFiltros.ColExiste(cnn, "MovimientosProveedores", "Concepto", trx))
                return 0m;

            // Soft-deleted rows are excluded when the schema has Activo.
            string filtroActivo = ReporteFiltros.ColExiste(cnn, "MovimientosProveedores", "Activo", trx)
                ? " AND ISNULL(m.Activo, 1) = 1" : string.Empty;

            // OtrosCargos rows add and OtrosAbonos rows subtract, matched by supplier and by the
            // folio as reference. A 500.00 refund charge alone gives 500.00; once the cancellation
            // writes the matching 500.00 credit, it gives 0. The rows stay locked for the rest of
            // the transaction.
            using (SqlCommand cmd = new SqlCommand(@"
SELECT CAST(ISNULL(SUM(CASE WHEN m.Concepto = @oc THEN ISNULL(m.Monto, 0)
                            WHEN m.Concepto = @oa THEN -ISNULL(m.Monto, 0) ELSE 0 END), 0) AS DECIMAL(18,2))
FROM dbo.MovimientosProveedores m WITH (UPDLOCK, HOLDLOCK)
WHERE m.IdProveedor = @p AND m.Referencia = @folio AND m.Concepto IN (@oc, @oa)" + filtroActivo, cnn, trx))
            {
                cmd.CommandTimeout = 30;
                cmd.Parameters.AddWithValue("@p", idProveedor);
                cmd.Parameters.AddWithValue("@folio", folio.Trim());
                cmd.Parameters.AddWithValue("@oc", "OtrosCargos");
                cmd.Parameters.AddWithValue("@oa", "OtrosAbonos");
                // SUM over no rows is wrapped in ISNULL, so the scalar is 0 rather than NULL.
                return Convert.ToDecimal(cmd.ExecuteScalar() ?? 0m);
            }
        }

        /// <summary>
        /// Al cancelar una devolución, le regresa a la compra el saldo
        /// pendiente que la devolución le había quitado, según lo que
        /// calcula <see cref="CancelacionDevolucionProveedorPlan.SaldoPendienteRestituido"/>.
        /// </summary>
        internal static void RestituirSaldoPendiente(
            int idCompra, decimal cargo,
            SqlConnection cnn, SqlTransaction trx)
        {
            // Runs a query that selects 1 only when its condition holds. No row makes
            // ExecuteScalar return null, so Existe is false.
            bool Existe(string sql)
            {
                using (SqlCommand cmd = new SqlCommand(sql, cnn, trx))
                    return cmd.ExecuteScalar() != null;
            }

            // Without SaldoPendiente there is nothing to restore.
            if (!Existe("SELECT 1 WHERE COL_LENGTH('dbo.Compras','SaldoPendiente') IS NOT NULL"))
                return;

            // Sum of supplier payments applied to this purchase as document type COMPRA, skipping
            // cancelled payments when the payment table has Cancelado. It is 0 when the
            // applications table does not exist.
            string sqlApPago = Existe("SELECT 1 WHERE OBJECT_ID('dbo.PagosProveedoresAplicaciones','U') IS NOT NULL")
                ? (Existe("SELECT 1 WHERE COL_LENGTH('dbo.PagosProveedores','Cancelado') IS NOT NULL")
                    ? @"(SELECT ISNULL(SUM(a.ImporteAplicado),0) FROM dbo.PagosProveedoresAplicaciones a
                         JOIN dbo.PagosProveedores p ON p.IdPagoProveedor = a.IdPagoProveedor
                         WHERE a.IdDocumento = c.IdCompra AND a.TipoDocumento = 'COMPRA' AND ISNULL(p.Cancelado,0) = 0)"
                    : @"(SELECT ISNULL(SUM(a.ImporteAplicado),0) FROM dbo.PagosProveedoresAplicaciones a
                         WHERE a.IdDocumento = c.IdCompra AND a.TipoDocumento = 'COMPRA')")
                : "0";
            // The same construction for supplier credit notes applied to the purchase.
            string sqlApNcp = Existe("SELECT 1 WHERE OBJECT_ID('dbo.NotasCreditoProveedorAplicaciones','U') IS NOT NULL")
                ? (Existe("SELECT 1 WHERE COL_LENGTH('dbo.NotasCreditoProveedor','Cancelado') IS NOT NULL")
                    ? @"(SELECT ISNULL(SUM(n.ImporteAplicado),0) FROM dbo.NotasCreditoProveedorAplicaciones n
                         JOIN dbo.NotasCreditoProveedor nc ON nc.IdNotaCredito = n.IdNotaCredito
                         WHERE n.IdDocumento = c.IdCompra AND n.TipoDocumento = 'COMPRA' AND ISNULL(nc.Cancelado,0) = 0)"
                    : @"(SELECT ISNULL(SUM(n.ImporteAplicado),0) FROM dbo.NotasCreditoProveedorAplicaciones n
                         WHERE n.IdDocumento = c.IdCompra AND n.TipoDocumento = 'COMPRA')")
                : "0";
            string sqlMp = Existe("SELECT 1 WHERE COL_LENGTH('dbo.MovimientosProveedores','Activo') IS NOT NULL")
                ? " AND ISNULL(m.Activo,1) = 1" : string.Empty;
            // The net amount returned against the purchase: DevolucionMercancia rows minus
            // CancelacionDevolucion rows, counting active rows only when Activo exists.
            string sqlMpFacturado = Existe("SELECT 1 WHERE COL_LENGTH('dbo.MovimientosProveedores','Concepto') IS NOT NULL")
                ? @"(SELECT ISNULL(SUM(CASE WHEN m.Concepto = @dev THEN m.Monto WHEN m.Concepto = @canc THEN -m.Monto ELSE 0 END),0)
                      FROM dbo.MovimientosProveedores m WHERE m.IdCompra = c.IdCompra" + sqlMp + ")"
                : "0";

            decimal pendiente, total, aplicadoPago, aplicadoNcp, facturado;
            // The purchase row is read with UPDLOCK and ROWLOCK, so its balance cannot change
            // between this read and the update below.
            using (SqlCommand cmd = new SqlCommand(
                $@"
                SELECT ISNULL(c.SaldoPendiente, c.Total), ISNULL(c.Total,0), {sqlApPago}, {sqlApNcp}, {sqlMpFacturado}
                FROM dbo.Compras c WITH (UPDLOCK, ROWLOCK) WHERE c.IdCompra = @id", cnn, trx))
            {
                cmd.Parameters.AddWithValue("@id", idCompra);
                cmd.Parameters.AddWithValue("@dev", "DevolucionMercancia");
                cmd.Parameters.AddWithValue("@canc", "CancelacionDevolucion");
                using (SqlDataReader r = cmd.ExecuteReader())
                {
                    // An unknown purchase leaves everything as it is.
                    if (!r.Read()) return;
                    // A NULL balance reads as the purchase total.
                    pendiente = Convert.ToDecimal(r.GetValue(0));
                    total = Convert.ToDecimal(r.GetValue(1));
                    aplicadoPago = Convert.ToDecimal(r.GetValue(2));
                    aplicadoNcp = Convert.ToDecimal(r.GetValue(3));
                    facturado = Convert.ToDecimal(r.GetValue(4));
                }
            }

            // The plan computes the new balance from the current balance, the charge being
            // restored, the total and the three applied sums.
            decimal nuevo = CancelacionDevolucionProveedorPlan.SaldoPendienteRestituido(
                pendiente, cargo, total, aplicadoPago, aplicadoNcp, facturado);
            // The UPDATE runs only when the value actually changes.
            if (nuevo == pendiente) return;

            using (SqlCommand cmd = new SqlCommand(
                "UPDATE dbo.Compras SET SaldoPendiente = @sp WHERE IdCompra = @id", cnn, trx))
            {
                cmd.Parameters.AddWithValue("@sp", nuevo);
                cmd.Parameters.AddWithValue("@id", idCompra);
                cmd.ExecuteNonQuery();
            }
        }

        // ──────────────────────────────────────────────────────────────
        // Deshacer
        // ──────────────────────────────────────────────────────────────

        /// <summary>
        /// Lo que la cancelación deshizo del canal de la devolución: el
        /// dinero que salió del cajón, por qué forma, y un aviso cuando no
        /// había ingreso que regresar.
        /// </summary>
        public sealed record ReversaCancelacion(
            string Folio,
            CanalCreditoProveedor? Canal,
            decimal DineroDevuelto,
            string FormaDinero,
            string Aviso);

        /// <summary>
        /// Una devolución de la compra con el canal por el que regresó el
        /// dinero.
        /// </summary>
        public readonly record struct DevolucionConCanal(
            long IdMovimientoProveedor,
            string Folio,
            CanalCreditoProveedor? Canal,
            int? IdFormaPagoReintegro,
            decimal Monto);

        /// <summary>
        /// Cancela una devolución de mercancía: regresa al almacén lo que
        /// había salido con ella y le vuelve a cargar al proveedor el
        /// importe que la devolución le había abonado.
        /// </summary>
        public static decimal Cancelar(
            int idCompra, int idProveedor, int idAlmacen,
            IReadOnlyList<CancelacionDevolucionProveedorPlan.LineaACancelar> aCancelar,
            string? referencia, out string motivo,
            out CancelacionDevolucionProveedorPlan.Plan plan,
            string? folioDevolucion = null)
            => Cancelar(idCompra, idProveedor, idAlmacen, aCancelar, referencia,
                out motivo, out plan, out _, folioDevolucion);

        /// <summary>
        /// Igual que <see cref="Cancelar"/>, pero además le devuelve a la
        /// pantalla lo que se deshizo del canal (<paramref name="reversa"/>).
        ///
        /// <paramref name="folioDevolucion"/> identifica CUÁL devolución de la
        /// compra se cancela cuando hay más de una que declaró por dónde
        /// regresó el dinero; una devolución se cancela completa.
        /// </summary>
        public static decimal Cancelar(
            int idCompra, int idProveedor, int idAlmacen,
            IReadOnlyList<CancelacionDevolucionProveedorPlan.LineaACancelar> aCancelar,
            string? referencia, out string motivo,
            out CancelacionDevolucionProveedorPlan.Plan plan,
            out ReversaCancelacion? reversa,
            string? folioDevolucion = null)
        {
            reversa = null;
            motivo = string.Empty;
            // Outputs start as nothing done, so every early exit returns a defined state.
            plan = CancelacionDevolucionProveedorPlan.Plan.No(string.Empty);
            // Without a purchase and a supplier the cancellation cannot be checked, so it is
            // refused before any connection is opened.
            if (idCompra <= 0 || idProveedor <= 0)
            {
                motivo = "Elija la compra cuya devolución se va a cancelar. Sin ella no hay con qué comprobar cuánto salió ni a qué costo se le abonó al proveedor.";
                return 0m;
            }

            // Everything, including the cash reversal done inside ElegirDevolucion, shares this
            // one transaction.
            using (SqlConnection cnn = SqlConnectionFactory.OpenNew(nameof(Cancelar), @"C:\ixrizo-inst\IxriZo\Compras\DevolucionProveedorService.cs"))
            using (SqlTransaction trx = cnn.BeginTransaction())
            {
                try
                {
                    // Falls back to user id 1, as RegistrarEnTrx does.
                    int idUsuario = Program.UsuarioActual?.IdUsuario ?? 1;

                    // Read first and with locks, so the candidate returns stay fixed while the
                    // rest of the cancellation runs.
                    List<DevolucionConCanal> conCanal =
                        DevolucionesConCanal(idCompra, cnn, trx);

                    // The plan checks the requested quantities against what LineasDeLaCompra shows
                    // as returned and not yet cancelled.
                    plan = CancelacionDevolucionProveedorPlan.Planear(
                        LineasDeLaCompra(idCompra, cnn, trx), aCancelar);
                    if (!plan.Aplica)
                    {
                        // Nothing has been written yet, but rolling back releases the locks taken
                        // by the reads.
                        trx.Rollback();
                        motivo = plan.Motivo;
                        return 0m;
                    }

                    // Filled by ElegirDevolucion when it reverses a cash refund, and read later to
                    // report the money that left the drawer.
                    CompraCajaResultado? cajaReversa = null;
                    // Besides choosing, this call can already write the cash reversal, which is
                    // why each rejection after it rolls the transaction back.
                    string? error = ElegirDevolucion(plan.Renglones, out DevolucionConCanal? elegida);
                    if (error != null)
                    {
                        trx.Rollback();
                        plan = CancelacionDevolucionProveedorPlan.Plan.No(error);
                        motivo = error;
                        return 0m;
                    }

                    // Cada pieza regresa al almacén de donde salió.
                    Dictionary<int, List<CancelacionDevolucionProveedorPlan.DevueltoEnAlmacen>> devueltos =
                        DevueltoPorAlmacen(idCompra, cnn, trx, elegida?.Folio);
                    // With a chosen return, only its folio's movements are netted per warehouse;
                    // without one, all returns of the purchase are. RepartirPorAlmacen splits each
                    // line's quantity across those warehouses and also receives the warehouse the
                    // caller picked.
                    foreach (CancelacionDevolucionProveedorPlan.RenglonCancelado r in plan.Renglones)
                    {
                        // An article with no recorded return leaves its list null, and
                        // RepartirPorAlmacen receives null for it.
                        devueltos.TryGetValue(r.IdArticulo,
                            out List<CancelacionDevolucionProveedorPlan.DevueltoEnAlmacen>? devueltosEnAlmacen);
                        foreach (CancelacionDevolucionProveedorPlan.EntradaEnAlmacen entrada in
                                 CancelacionDevolucionProveedorPlan.RepartirPorAlmacen(
                                     devueltosEnAlmacen, r.Cantidad, idAlmacen))
                        {
                            // Each entry uses origin CancelacionDevolucion and type 'E'. That type
                            // falls inside the list that LineasDeLaCompra and DevueltoPorAlmacen
                            // subtract, so the returned quantity drops by this amount.
                            InventarioService.RegistrarMovimiento(
                                'E', r.IdArticulo, entrada.IdAlmacen, entrada.Cantidad,
                                idCompra, "CancelacionDevolucion", idUsuario,
                                string.IsNullOrWhiteSpace(referencia)
                                    ? $"Cancelación de devolución al proveedor (compra {idCompra})"
                                    : $"Cancelación de devolución al proveedor (compra {idCompra}) — {referencia}",
                                trx,
                                null, null, (string?)null, (ConsumoOcurrido?)null,
                                elegida?.Folio,
                                null);
                        }
                    }

                    // El cargo revierte el abono de la devolución, con su
                    // desglose fiscal.
                    DesgloseCredito desglose = DesgloseCreditoProveedor.DeDevolucion(
                        plan.Renglones.Select(x => (x.IdArticulo, x.Importe)),
                        LineasFiscalesDeLaCompra(idCompra, cnn, trx));
                    // With a chosen return, the charge carries its folio as reference; otherwise
                    // the caller's reference is used.
                    string referenciaCargo = elegida.HasValue ? elegida.Value.Folio : referencia;
                    string conceptoCargo = elegida.HasValue
                        ? $"Cancelación de la devolución {elegida.Value.Folio} (compra {idCompra})" +
                          (string.IsNullOrWhiteSpace(referencia) ? string.Empty : " — " + referencia)
                        : $"Cancelación de la devolución de la compra {idCompra}";
                    // Only a FormaPago return passes its refund payment method along with the
                    // charge.
                    bool eraEfectivo = elegida.HasValue &&
                                       elegida.Value.Canal == CanalCreditoProveedor.FormaPago;
                    // The CancelacionDevolucion charge for the plan's amount offsets the earlier
                    // DevolucionMercancia credit. RestituirSaldoPendiente's net-returned sum also
                    // subtracts it.
                    MovimientosProveedoresService.RegistrarMovimiento(
                        idProveedor, "CancelacionDevolucion", plan.ImporteCargo,
                        idCompra, null,
                        referenciaCargo, conceptoCargo,
                        idUsuario, null, trx, null,
                        desglose, true, null, null, null, null,
                        elegida?.Canal,
                        eraEfectivo ? elegida!.Value.IdFormaPagoReintegro : null,
                        null);

                    if (elegida.HasValue)
                    {
                        DevolucionConCanal dev = elegida.Value;
                        // For channels whose reversal voids the cash counter-entry, the live
                        // OtrosCargos balance must exist and equal the charge exactly. Only then
                        // is an OtrosAbonos of the same amount written to bring it to zero.
                        if (CancelacionDevolucionProveedorPlan.PlanearReversaCanal(dev.Canal).AnulaContraAsiento)
                        {
                            decimal contra = ContraAsientoVivo(idProveedor, dev.Folio, cnn, trx);
                            // Zero or less means the counter-entry is gone or already voided;
                            // going on would charge the supplier for money already handed back.
                            if (contra <= 0m)
                            {
                                trx.Rollback();
                                motivo = "NO se canceló la devolución " + dev.Folio +
                                         ": no se encontró vivo el contra-asiento del reembolso en dinero que debería anularse, así que cancelarla dejaría al proveedor debiendo " +
                                         CreditoProveedorPlan.Pesos(plan.ImporteCargo) +
                                         " que ya se le regresaron. Revise el estado de cuenta del proveedor y repórtelo a soporte.\n\nNo entró mercancía al almacén ni se le cargó nada al proveedor.";
                                plan = CancelacionDevolucionProveedorPlan.Plan.No(motivo);
                                return 0m;
                            }
                            // Any difference, for example a charge of 480.00 against a
                            // counter-entry of 500.00, would leave the pair 20.00 apart, so the
                            // whole cancellation is rolled back.
                            if (contra != plan.ImporteCargo)
                            {
                                trx.Rollback();
                                motivo = $"NO se canceló la devolución {dev.Folio}: lo que se le volvería a cargar al proveedor " +
                                         $"({CreditoProveedorPlan.Pesos(plan.ImporteCargo)}) no coincide con el reembolso que " +
                                         $"hay que anularle ({CreditoProveedorPlan.Pesos(contra)}), así que el par no quedaría en " +
                                         "cero y su estado de cuenta terminaría con una diferencia. Puede que la compra se haya editado después de la devolución. Repórtelo a soporte.\n\nNo entró mercancía al almacén ni se le cargó nada al proveedor.";
                                plan = CancelacionDevolucionProveedorPlan.Plan.No(motivo);
                                return 0m;
                            }

                            MovimientosProveedoresService.RegistrarMovimiento(
                                idProveedor, "OtrosAbonos", contra,
                                null, null,
                                dev.Folio,
                                $"Reembolso en efectivo devuelto al proveedor al cancelar la devolución {dev.Folio} (compra {idCompra})",
                                idUsuario, null, trx, null,
                                null, true, null, null, null, null, null, null, null);
                        }

                        // This check runs after the charge has been written, so it sees whether
                        // that charge left the return's credit still usable. A credit that remains
                        // vigente aborts everything.
                        if (CancelacionDevolucionProveedorPlan.PlanearReversaCanal(dev.Canal).MataCredito)
                        {
                            // Read without the accounts-payable restriction, so the folio is found
                            // whatever the current scope.
                            CreditoLeido? credito = CreditoProveedorRepo.LeerPorFolio(
                                dev.Folio, CandadoCxP.SinRestriccion, cnn, trx);
                            if (credito.HasValue && credito.Value.Vigente)
                            {
                                trx.Rollback();
                                motivo = "NO se canceló la devolución " + dev.Folio +
                                         ": su crédito seguiría disponible para pagarle al proveedor, y cancelarla así le dejaría un crédito por mercancía que ya volvió al almacén. Esta base no puede marcar la devolución como cancelada (le falta la columna «Referencia» del libro de proveedores). Entre a Configuración → Verificar/Reparar tablas y vuelva a intentarlo.\n\nNo entró mercancía al almacén ni se le cargó nada al proveedor.";
                                plan = CancelacionDevolucionProveedorPlan.Plan.No(motivo);
                                return 0m;
                            }
                        }
                    }

                    // The purchase's pending balance is restored for the charged amount only after
                    // all channel checks have passed.
                    RestituirSaldoPendiente(idCompra, plan.ImporteCargo, cnn, trx);

                    if (elegida.HasValue)
                    {
                        DevolucionConCanal dev = elegida.Value;
                        // The first cash movement of the reversal, if any, supplies the amount and
                        // payment-method name shown to the user.
                        MovimientoCompraCaja? movCaja = cajaReversa?.Movimientos.FirstOrDefault();
                        // A warning is attached only when the channel should take money out of the
                        // drawer but the cash service found no income to reverse.
                        bool sacaDinero = CancelacionDevolucionProveedorPlan.PlanearReversaCanal(dev.Canal).SacaDinero;
                        reversa = new ReversaCancelacion(
                            dev.Folio,
                            dev.Canal,
                            movCaja?.Monto ?? 0m,
                            movCaja?.NombreForma ?? string.Empty,
                            sacaDinero && movCaja == null
                                ? "No salió dinero del cajón: esta devolución no tiene registrado en el libro de caja el ingreso del reembolso, así que no había nada que regresar. Revise el corte antes de entregarle dinero al proveedor."
                                : string.Empty);
                    }

                    // Commit only after the stock entries, the charges, the counter-entry void,
                    // the balance restore and the cash reversal are all in place.
                    trx.Commit();
                    return plan.ImporteCargo;

                    // Elige la devolución que se cancela — la pedida por su
                    // folio o, a falta de él, la única que declaró su canal —,
                    // comprueba que se cancele completa y con su crédito sin
                    // usar, y saca de la caja el reembolso en dinero. Devuelve
                    // el motivo cuando no se puede.
                    string? ElegirDevolucion(
                        IReadOnlyList<CancelacionDevolucionProveedorPlan.RenglonCancelado> renglones,
                        out DevolucionConCanal? elegidaDev)
                    {
                        // The chosen return starts empty. Returning null with nothing chosen lets
                        // the cancellation run without channel handling.
                        elegidaDev = null;
                        // The requested folio is trimmed and then compared case-insensitively.
                        string pedido = (folioDevolucion ?? string.Empty).Trim();
                        if (pedido.Length > 0)
                        {
                            // conCanal holds structs, so FirstOrDefault returns a default value
                            // with id 0 rather than null when no folio matches. The id check below
                            // is what detects the miss.
                            elegidaDev = conCanal.FirstOrDefault(d =>
                                string.Equals(d.Folio, pedido, StringComparison.OrdinalIgnoreCase));
                            if (elegidaDev == null || elegidaDev.Value.IdMovimientoProveedor <= 0)
                            {
                                elegidaDev = null;
                                // The message depends on whether any cancellable return exists; if
                                // some do, it lists their folios and amounts.
                                return conCanal.Count <= 0
                                    ? $"La devolución «{pedido}» no existe en esta compra o ya se canceló. Esta compra no tiene ninguna devolución sin cancelar que haya declarado por dónde regresó el dinero."
                                    : $"La devolución «{pedido}» no es una devolución sin cancelar de esta compra. Las que se pueden cancelar son: {Folios(conCanal)}.";
                            }
                        }
                        else if (conCanal.Count == 1)
                        {
                            // With no folio given and exactly one candidate, that return is the
                            // one cancelled.
                            elegidaDev = conCanal[0];
                        }
                        else if (conCanal.Count > 1)
                        {
                            // With several candidates a folio is required, because each return is
                            // undone separately.
                            return "Esta compra tiene más de una devolución sin cancelar que declaró por dónde regresó el dinero, y cada una se deshace por separado: " +
                                   Folios(conCanal) +
                                   ". Indique el folio de la devolución que se cancela y vuelva a intentarlo.";
                        }

                        // With no candidate at all, nothing more is checked here and null is
                        // returned.
                        if (elegidaDev.HasValue)
                        {
                            DevolucionConCanal dev = elegidaDev.Value;
                            // What this folio moved out and has not yet been cancelled, per
                            // article.
                            Dictionary<int, decimal> suyas = LineasVivasDelFolio(
                                idCompra, dev.Folio, cnn, trx);
                            if (suyas.Count == 0)
                                return $"No se pudo saber qué salió del almacén con la devolución {dev.Folio}, así que no se puede deshacer sin arriesgar el dinero que el proveedor reembolsó o el crédito que dejó. Repórtelo a soporte.";
                            // A return is cancelled whole: the requested lines must match its live
                            // lines article by article and quantity by quantity.
                            if (!MismasLineas(renglones, suyas))
                                return $"La devolución {dev.Folio} se cancela COMPLETA: " +
                                       (dev.Canal == CanalCreditoProveedor.FormaPago
                                           ? "el proveedor reembolsó su importe en dinero y ese dinero sale del cajón de una sola vez"
                                           : "dejó un crédito a su folio, y un crédito no se parte") +
                                       $". Capture en «DEVOLVER» exactamente lo que esa devolución sacó del almacén ({Cantidades(suyas)}) y vuelva a intentarlo.";

                            // A credit already applied to other documents blocks the cancellation.
                            // The plan receives the applications and the purchase id to decide.
                            string? creditoGastado = CancelacionDevolucionProveedorPlan.MotivoCreditoGastado(
                                dev.Folio, AplicacionesDelCredito(dev.IdMovimientoProveedor, cnn, trx), idCompra);
                            if (creditoGastado != null)
                                return creditoGastado;

                            CancelacionDevolucionProveedorPlan.ReversaCanal reversaCanal =
                                CancelacionDevolucionProveedorPlan.PlanearReversaCanal(dev.Canal);
                            // For channels whose reversal takes money out, the drawer movement is
                            // written now, in the same transaction.
                            if (reversaCanal.SacaDinero)
                            {
                                CompraCajaResultado caja = CajaService.RevertirDevolucionProveedorEnCaja(
                                    ContextoOperacion.IdTienda ?? 0,
                                    ContextoOperacion.IdCaja,
                                    dev.IdMovimientoProveedor,
                                    dev.Folio, trx);
                                // Kept so the caller can report the amount and method that left
                                // the drawer.
                                cajaReversa = caja;
                                // A NadaQueRevertir discard means no refund income was ever
                                // recorded. The cancellation then continues and carries a warning
                                // instead of failing.
                                bool sinIngreso = caja.Descartes.Any(d =>
                                    d.Motivo == MotivoSinAsientoCompra.NadaQueRevertir);
                                // Any other refusal by the cash service stops the cancellation,
                                // using the first discard's reason and payment-method name.
                                if (!caja.AsientaCaja && !sinIngreso)
                                    return "NO se canceló la devolución: el dinero que el proveedor había reembolsado no pudo salir de la caja. " +
                                           CreditoDevolucionProveedor.MotivoDineroNoEntro(
                                               caja.Descartes.Count > 0 ? caja.Descartes[0].Motivo : default(MotivoSinAsientoCompra),
                                               caja.Descartes.Count > 0 ? caja.Descartes[0].NombreForma : null) +
                                           "\n\nNo entró mercancía al almacén ni se le cargó nada al proveedor.";
                            }
                        }
                        // null tells the caller it may proceed.
                        return null;
                    }
                }
                catch (Exception ex)
                {
                    // The rollback is wrapped because the transaction may already be gone. The
                    // error is logged and reported as nothing written.
                    try { trx.Rollback(); } catch { /* ya estaba revertida */ }
                    ErroresUi.Registrar("DevolucionProveedorService.Cancelar", ex);
                    motivo = "No se pudo cancelar la devolución: " + ex.Message +
                             "\n\nNo entró mercancía al almacén ni se le cargó nada al proveedor.";
                    return 0m;
                }
            }
        }

        /// <summary>
        /// Lists each return as its folio and amount, comma-separated, for the messages above.
        /// </summary>
        private static string Folios(IReadOnlyList<DevolucionConCanal> devs)
            => string.Join(", ", devs.Select(d => d.Folio + " por " + CreditoProveedorPlan.Pesos(d.Monto)));

        /// <summary>
        /// Lists each article id with its quantity, ordered by id, with four decimals in es-MX
        /// culture.
        /// </summary>
        private static string Cantidades(Dictionary<int, decimal> lineas)
            => string.Join(", ", lineas
                .OrderBy(k => k.Key)
                .Select(k => "artículo " + k.Key.ToString(CultureInfo.InvariantCulture) + ": " +
                             k.Value.ToString("N4", CultureInfo.GetCultureInfo("es-MX"))));

        private static bool MismasLineas(
            IReadOnlyList<CancelacionDevolucionProveedorPlan.RenglonCancelado> renglones,
            Dictionary<int, decimal> suyas)
        {
            // Different counts fail at once. Then each cancelled line must find its article with
            // an exactly equal quantity, so 2.5 against 2.5000 matches but 2.4 does not.
            if (renglones.Count != suyas.Count) return false;
            foreach (CancelacionDevolucionProveedorPlan.RenglonCancelado r in renglones)
            {
                if (!suyas.TryGetValue(r.IdArticulo, out decimal cantidad) || cantidad != r.Cantidad)
                    return false;
            }
            return true;
        }
    }
}
