using Microsoft.Data.SqlClient;
using IxriZo.Configuracion;
using IxriZo.Fiscal;
using IxriZo.Servicios;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;

namespace IxriZo.CFDI
{
    /// <summary>
    /// Facturación parcial de un ticket: una factura CFDI sobre UN SUBCONJUNTO de los
    /// renglones del ticket. El libro mayor dbo.FacturasVentasDetalle registra qué
    /// renglón se facturó y en qué documento, para que una segunda factura no vuelva
    /// a facturar lo ya facturado.
    /// </summary>
    internal static class FacturaParcialService
    {
        /// <summary>
        /// Predicado SQL que marca un ticket con al menos un renglón en el libro mayor
        /// (dbo.FacturasVentasDetalle). Uso: WHERE {Predicado}, con la venta como alias v.
        /// </summary>
        public const string PredicadoTicketConParcial =
            "EXISTS (SELECT 1 FROM dbo.FacturasVentasDetalle fvd WHERE fvd.IdVenta = v.IdVenta)";

        public static bool Existe()
        {
            using var cnn = IxriZo.Helpers.SqlConnectionFactory.OpenNew();
            return Existe(cnn, null);
        }

        /// <summary>Indica si existe la tabla dbo.FacturasVentasDetalle.</summary>
        public static bool Existe(SqlConnection cnn, SqlTransaction? trx)
        {
            using var cmd = new SqlCommand(@"SELECT CASE WHEN OBJECT_ID(N'dbo.FacturasVentasDetalle', N'U') IS NULL THEN 0 ELSE 1 END", cnn, trx);
            // OBJECT_ID with type 'U' matches user tables only, so a view with the same name does
            // not count.
            return Convert.ToInt32(cmd.ExecuteScalar() ?? 0) == 1;
        }

        /// <summary>Conjunto de líneas del ticket que ya están facturadas.</summary>
        public static HashSet<int> LineasFacturadas(int idVenta, SqlConnection cnn, SqlTransaction? trx = null)
        {
            var resultado = new HashSet<int>();
            // Without the ledger table no line counts as invoiced, and the result is empty.
            if (!Existe(cnn, trx)) return resultado;

            using var cmd = new SqlCommand(@"
SELECT LineaVenta FROM dbo.FacturasVentasDetalle WHERE IdVenta = @v", cnn, trx);
            cmd.Parameters.AddWithValue("@v", idVenta);
            using var lector = cmd.ExecuteReader();
            while (lector.Read())
                resultado.Add(Convert.ToInt32(lector["LineaVenta"]));
            return resultado;
        }

        /// <summary>
        /// true si existe al menos un renglón de este ticket ya facturado parcialmente
        /// en el libro mayor (dbo.FacturasVentasDetalle).
        /// </summary>
        public static bool TicketTieneParcial(int idVenta)
        {
            using var cnn = IxriZo.Helpers.SqlConnectionFactory.OpenNew();
            return TicketTieneParcial(idVenta, cnn, null);
        }

        public static bool TicketTieneParcial(int idVenta, SqlConnection cnn, SqlTransaction? trx)
        {
            // A missing ledger table means no partial invoices exist.
            if (!Existe(cnn, trx)) return false;
            using var cmd = new SqlCommand(@"
SELECT CASE WHEN EXISTS (SELECT 1 FROM dbo.FacturasVentasDetalle WHERE IdVenta = @v) THEN 1 ELSE 0 END", cnn, trx);
            cmd.Parameters.AddWithValue("@v", idVenta);
            return Convert.ToInt32(cmd.ExecuteScalar() ?? 0) == 1;
        }

        /// <summary>
        /// Candado transaccional por ticket (sp_getapplock con dueño Transaction): serializa
        /// las operaciones de facturación sobre el mismo ticket entre cajas.
        ///
        /// Se TOMA al INICIO del flujo y se libera por commit/rollback. Después de tomarlo
        /// se rechaza la operación si la venta está cancelada.
        /// </summary>
        public static void TomarCandadoTicket(SqlConnection cnn, SqlTransaction trx, int idVenta, int timeoutMs = 15000)
        {
            TomarCandadoTicketSinRevisar(cnn, trx, idVenta, timeoutMs);
            // The cancellation check runs after the lock is acquired, so a sale cancelled while
            // this till waited is still rejected.
            RechazarSiVentaCancelada(cnn, trx, idVenta);
        }

        // La revisión de venta cancelada va DENTRO de la transacción que ya tiene el candado.
        private static void RechazarSiVentaCancelada(SqlConnection cnn, SqlTransaction? trx, int idVenta)
        {
            // The column is checked first, and the SELECT goes through sp_executesql. This way the
            // batch still compiles on databases without Ventas.Cancelada, where it returns no rows
            // and nothing is rejected.
            using var cmd = new SqlCommand(@"
IF COL_LENGTH('dbo.Ventas','Cancelada') IS NOT NULL
    EXEC sp_executesql N'SELECT ISNULL(CONVERT(NVARCHAR(40), Folio), N'''') FROM dbo.Ventas WHERE IdVenta = @v AND ISNULL(Cancelada, 0) = 1',
                       N'@v INT', @v = @v;", cnn, trx);
            cmd.Parameters.AddWithValue("@v", idVenta);
            // A row comes back only when the sale is cancelled. A missing row, or no Cancelada
            // column, yields null and lets the operation continue.
            var folio = cmd.ExecuteScalar();
            if (folio != null && folio != DBNull.Value)
            {
                string folioTxt = Convert.ToString(folio)?.Trim() ?? string.Empty;
                throw new InvalidOperationException(
                    "La venta " + (folioTxt.Length > 0 ? folioTxt : idVenta.ToString()) +
                    " está cancelada: no se puede facturar. No se guardó la factura.");
            }
        }

        /// <summary>
        /// Igual que TomarCandadoTicket pero SIN revisar si la venta está cancelada.
        /// </summary>
        internal static void TomarCandadoTicketSinRevisar(SqlConnection cnn, SqlTransaction trx, int idVenta, int timeoutMs = 15000)
        {
            using var cmd = new SqlCommand(
                "DECLARE @rc INT; EXEC @rc = sp_getapplock @Resource = @res, @LockMode = 'Exclusive', @LockOwner = 'Transaction', @LockTimeout = @to; SELECT @rc;",
                cnn, trx);
            // The resource name carries the sale id, so only operations on the same ticket wait on
            // each other; different tickets never block one another.
            cmd.Parameters.AddWithValue("@res", "IxriZo:FacturaTicket:" + idVenta);
            cmd.Parameters.AddWithValue("@to", timeoutMs);
            // The lock is owned by the transaction, so there is no explicit release. Commit or
            // rollback frees it, and a caller without a transaction cannot use this method.
            int rc = Convert.ToInt32(cmd.ExecuteScalar() ?? -999);
            // sp_getapplock returns 0 when granted at once and 1 when granted after waiting.
            // Negative codes mean timeout, deadlock victim, cancel or parameter error. -999 stands
            // in when no row comes back, so a null scalar is also treated as not acquired.
            if (rc < 0) // 0/1 = tomado; <0 = timeout o error de candado
                throw new InvalidOperationException(
                    "Otra caja está facturando este ticket en este momento. Espere unos segundos y vuelva a intentar.");
        }

        /// <summary>
        /// true si el ticket tiene una factura de ticket completo (no parcial) vigente,
        /// según VentaFacturadaService.Evaluar.
        /// </summary>
        public static bool ExisteFacturaCompletaVivaSobreTicket(SqlConnection cnn, SqlTransaction trx, int idVenta)
        {
            // Without a Facturas table no complete invoice can exist, so VentaFacturadaService is
            // never queried.
            if (!OBJECT_ID_Existe(cnn, trx, "dbo.Facturas")) return false;
            foreach (var f in VentaFacturadaService.Evaluar(cnn, trx, idVenta).Facturas)
                if (f.Vigente && !f.EsParcial) return true;
            return false;
        }

        private static bool OBJECT_ID_Existe(SqlConnection cnn, SqlTransaction trx, string obj)
        {
            using var c = new SqlCommand("SELECT CASE WHEN OBJECT_ID(@o, N'U') IS NULL THEN 0 ELSE 1 END", cnn, trx);
            c.Parameters.AddWithValue("@o", obj);
            return Convert.ToInt32(c.ExecuteScalar() ?? 0) == 1;
        }

        /// <summary>
        /// Genera una factura CFDI (estado "Pendiente Timbrado") que cubre SÓLO los
        /// renglones indicados de la venta, y los registra como facturados en el
        /// libro mayor dbo.FacturasVentasDetalle.
        /// Devuelve el IdFactura generado.
        ///
        /// Todo ocurre en una sola transacción: cabezal, libro mayor y detalle se
        /// insertan directamente.
        /// </summary>
        public static int GuardarFacturaParcial(DatosFacturaParcial datos)
        {
            if (datos.Lineas == null || datos.Lineas.Count == 0)
                throw new InvalidOperationException("La factura parcial no tiene renglones asignados.");

            // Normaliza el subconjunto: distinct y ordenado
            var subconjunto = datos.Lineas.Distinct().OrderBy(x => x).ToList();

            var metodoPago = (datos.MetodoPago ?? string.Empty).Trim().ToUpperInvariant();
            // With PPD the payment form is forced to "99" whatever the caller sent. The helper may
            // still change method or form, so par.Metodo and par.Forma, not the raw input, are
            // used from here on.
            var par = IxriZo.Core.Fiscal.MetodoPagoTicket.ParaTimbrar("I", metodoPago, metodoPago == "PPD" ? "99" : datos.FormaPago);
            if (!par.Timbrable) throw new InvalidOperationException(par.Motivo);

            // Serie con la misma regla que el flujo estándar.
            var serie = IxriZo.Servicios.FolioService.ResolverSerieTienda(Program.IdTienda);
            var usoCfdi = string.IsNullOrWhiteSpace(datos.UsoCFDI) ? "G03" : datos.UsoCFDI.Trim();
            var metodoFinal = par.Metodo;
            var formaFinal = par.Forma;

            using var cnn = IxriZo.Helpers.SqlConnectionFactory.OpenNew();
            using var trx = cnn.BeginTransaction();
            try
            {
                // The lock is taken before any read, so the checks on cancellation, full invoices
                // and free lines below see a state no other till can change until commit or
                // rollback.
                TomarCandadoTicket(cnn, trx, datos.IdVenta, 15000);

                // Asegura que exista la tabla libro mayor
                if (!Existe(cnn, trx))
                    throw new InvalidOperationException(
                        "Falta la tabla dbo.FacturasVentasDetalle (ejecute Verificar/Reparar tablas).");

                // Con una factura de ticket COMPLETO vigente no se factura en partidas
                if (ExisteFacturaCompletaVivaSobreTicket(cnn, trx, datos.IdVenta))
                    throw new InvalidOperationException(
                        "Este ticket ya tiene una factura de ticket COMPLETO vigente. No se puede facturar en partidas sobre él; si necesita re-facturar, primero cancele la factura completa.");

                // 1) Lee los renglones del subconjunto elegido directo de DetalleVentas
                var renglones = LeerRenglonesSubconjunto(cnn, trx, datos.IdVenta, subconjunto);
                // An empty result also covers the case where every requested line was a
                // non-invoiceable amount.
                if (renglones.Count == 0)
                    throw new InvalidOperationException("No se encontraron los renglones indicados en el ticket (el monto de una recarga o pago de servicio no se factura).");
                // The subset is replaced with the lines actually found. Lines that do not exist,
                // or are recharge or service-payment amounts, are dropped silently here rather
                // than rejected. Example: requesting 1, 2 and 7 when 7 is a recharge continues
                // with 1 and 2.
                subconjunto = renglones.Select(r => r.Linea).ToList();

                // Un ticket con recarga pagado en parcialidades (PPD) no se factura en partidas.
                if (metodoFinal == "PPD"
                    && FacturaRecargaService.Leer(cnn, trx, new[] { datos.IdVenta }).TryGetValue(datos.IdVenta, out var recargaRiel))
                    throw new InvalidOperationException(
                        IxriZo.Core.Recargas.FacturaRecarga.MotivoConSaldo(recargaRiel.Folio, recargaRiel.MontoProveedor));

                // 2) Bloqueante de cortesía si algún renglón ya está en el libro mayor.
                //    La garantía real es la PK del libro mayor (IdVenta, LineaVenta)
                //    dentro de la misma transacción (ver InsertarLibroMayor).
                VerificarRenglonesLibres(cnn, trx, datos.IdVenta, subconjunto);

                // Si algún renglón elegido no tiene impuestos definidos, la factura parcial se rechaza.
                if (TicketSinImpuestosService.LineasSinImpuestos(cnn, trx, datos.IdVenta, subconjunto).Count > 0)
                {
                    var tksi = TicketSinImpuestosService.TicketsSinImpuestos(cnn, trx, new[] { datos.IdVenta });
                    throw new InvalidOperationException(IxriZo.Core.Fiscal.TicketSinImpuestos.MotivoNoSeFactura(tksi.Values.ToList()));
                }

                // 3) Suma totales del subconjunto DESDE LA LECTURA DE ARRIBA
                decimal subtotalSel = renglones.Sum(r => r.Subtotal);
                decimal ivaSel      = renglones.Sum(r => r.Iva);
                decimal totalSel    = renglones.Sum(r => r.Total);

                // 4) Reserva el folio numérico de esta parcial dentro de la transacción.
                var folioCalculado = new FolioService().GenerarFolioFacturaSerieEnTx(cnn, trx, serie, false);

                // 5) Crea el cabezal directo en Facturas.
                var nuevaFactura = CrearFacturaDirecta(
                    cnn,
                    trx,
                    serie,
                    folioCalculado,
                    datos.IdCliente,
                    datos.IdVenta,
                    subtotalSel,
                    ivaSel,
                    totalSel,
                    formaFinal,
                    metodoFinal,
                    usoCfdi,
                    datos.LugarExpedicion);

                // This repeats what CrearFacturaDirecta already sets, but only when both origin
                // columns exist.
                AplicarOrigenFactura(cnn, trx, nuevaFactura, datos.IdVenta);
                AplicarObservaciones(cnn, trx, nuevaFactura, datos.Observaciones);

                // 6) Registra en el libro mayor cada renglón facturado
                InsertarLibroMayor(cnn, trx, nuevaFactura, datos.IdVenta, renglones);

                // 7) Inserta FacturasDetalle SÓLO con los renglones del subconjunto.
                InsertarFacturasDetalleSubconjunto(cnn, trx, nuevaFactura, renglones);

                // 8) Reajusta el cabezal de la factura con los totales reales de sus detalles.
                RecalcularTotalesFacturaDesdeDetalle(cnn, trx, nuevaFactura);

                trx.Commit();
                return nuevaFactura;
            }
            catch (SqlException exSql) when (exSql.Number == 2627 || exSql.Number == 2601)
            {
                // Violación de PK/UIX del libro mayor = otro proceso facturó el mismo renglón
                // entre nuestra verificación (paso 2) y el INSERT.
                try { trx.Rollback(); } catch { }
                throw new InvalidOperationException(
                    "Uno de los renglones ya fue facturado por otra factura. No se generó la factura para evitar doble facturación.");
            }
            catch
            {
                try { trx.Rollback(); } catch { }
                throw;
            }
        }

        private readonly record struct RenglonSubconjunto(
            int Linea,
            int IdArticulo,
            string ClaveProdServ,
            string ClaveUnidad,
            string Descripcion,
            decimal Cantidad,
            decimal PrecioUnitario,
            decimal Descuento,
            decimal Subtotal,
            decimal Iva,
            decimal Total);

        private static List<RenglonSubconjunto> LeerRenglonesSubconjunto(
            SqlConnection cnn, SqlTransaction trx,
            int idVenta, List<int> lineas)
        {
            // The product-key column is resolved against the live schema from the listed
            // candidates, with the literal used as fallback when none exists.
            var colArtClave = CfdiSchemaResolver.ObtenerExpresionColumnaArticulo("a", "01010101", trx,
                "ClaveProdServSAT", "ClaveProdServ", "ClaveProductoSAT");
            var colUnidad = CfdiSchemaResolver.ObtenerExpresionClaveUnidad("a", trx);
            // One parameter is created per line, @l0, @l1 and so on, so the IN list never embeds
            // values. The caller guarantees the list is not empty.
            var inNames = string.Join(",", lineas.Select((_, i) => "@l" + i));

            // Cantidad, precio e importes se leen de DetalleVentas; se excluyen los
            // renglones que no se facturan (monto de recargas y pagos de servicio).
            using var cmdSel = new SqlCommand($@"
SELECT dv.Linea,
       ISNULL(dv.IdArticulo, 0) AS IdArticulo,
       {colArtClave}            AS ClaveProdServ,
       {colUnidad}              AS ClaveUnidad,
       ISNULL(dv.Descripcion, a.Nombre) AS Descripcion,
       ISNULL(dv.Cantidad, 0) AS Cantidad, ISNULL(dv.PrecioUnitario, 0) AS PrecioUnitario, ISNULL(dv.Descuento, 0) AS Descuento,
       ISNULL(dv.Subtotal, 0) AS Subtotal, ISNULL(dv.IVA, 0) AS IVA, ISNULL(dv.Total, 0) AS Total
FROM DetalleVentas dv
LEFT JOIN Articulos a ON dv.IdArticulo = a.IdArticulo
WHERE dv.IdVenta = @v AND dv.Linea IN ({inNames})
  AND {IxriZo.Core.Recargas.FacturaRecarga.CondicionSeFacturaSql("a")}
ORDER BY dv.Linea", cnn, trx);
            cmdSel.Parameters.AddWithValue("@v", idVenta);
            for (int i = 0; i < lineas.Count; i++)
                cmdSel.Parameters.AddWithValue("@l" + i, lineas[i]);

            var datos = new List<RenglonSubconjunto>();
            using var rdr = cmdSel.ExecuteReader();
            while (rdr.Read())
            {
                decimal subtotal = Convert.ToDecimal(rdr["Subtotal"]);
                decimal iva      = Convert.ToDecimal(rdr["IVA"]);
                decimal total    = rdr["Total"] != DBNull.Value
                    ? Convert.ToDecimal(rdr["Total"])
                    : subtotal + iva;

                datos.Add(new RenglonSubconjunto(
                    Linea: Convert.ToInt32(rdr["Linea"]),
                    IdArticulo: Convert.ToInt32(rdr["IdArticulo"]),
                    ClaveProdServ: rdr["ClaveProdServ"]?.ToString() ?? "01010101",
                    ClaveUnidad: rdr["ClaveUnidad"]?.ToString() ?? "H87",
                    Descripcion: rdr["Descripcion"]?.ToString() ?? string.Empty,
                    Cantidad: Convert.ToDecimal(rdr["Cantidad"]),
                    PrecioUnitario: Convert.ToDecimal(rdr["PrecioUnitario"]),
                    Descuento: Convert.ToDecimal(rdr["Descuento"]),
                    Subtotal: subtotal,
                    Iva: iva,
                    Total: total));
            }
            return datos;
        }

        private static void VerificarRenglonesLibres(SqlConnection cnn, SqlTransaction trx,
            int idVenta, List<int> lineas)
        {
            string inNames = string.Join(",", lineas.Select((_, i) => "@l" + i));
            using var cmd = new SqlCommand($@"
SELECT COUNT(*)
FROM dbo.FacturasVentasDetalle WITH (UPDLOCK, HOLDLOCK)
WHERE IdVenta = @v AND LineaVenta IN ({inNames})", cnn, trx);
            cmd.Parameters.AddWithValue("@v", idVenta);
            for (int i = 0; i < lineas.Count; i++)
                cmd.Parameters.AddWithValue("@l" + i, lineas[i]);
            var yaFacturados = Convert.ToInt32(cmd.ExecuteScalar() ?? 0);
            if (yaFacturados > 0)
                throw new InvalidOperationException(
                    "Uno o más de los renglones seleccionados ya fueron facturados. Actualice y vuelva a intentar.");
        }

        private static void InsertarLibroMayor(SqlConnection cnn, SqlTransaction trx,
            int idFactura, int idVenta, IEnumerable<RenglonSubconjunto> renglones)
        {
            foreach (var r in renglones)
            {
                using var cmd = new SqlCommand(@"
INSERT INTO dbo.FacturasVentasDetalle
    (IdFactura, IdVenta, LineaVenta, IdArticulo, CantidadFacturada, ImporteFacturado)
VALUES (@f, @v, @linea, @art, @cant, @imp)", cnn, trx);
                cmd.Parameters.AddWithValue("@f", idFactura);
                cmd.Parameters.AddWithValue("@v", idVenta);
                cmd.Parameters.AddWithValue("@linea", r.Linea);
                // An article id of zero or less means no article and is stored as NULL.
                cmd.Parameters.AddWithValue("@art", r.IdArticulo > 0 ? r.IdArticulo : (object)DBNull.Value);
                cmd.Parameters.AddWithValue("@cant", r.Cantidad);
                // The ledger amount is the line subtotal before tax, not the total.
                cmd.Parameters.AddWithValue("@imp", r.Subtotal);
                cmd.ExecuteNonQuery();
            }
        }

        private static void InsertarFacturasDetalleSubconjunto(SqlConnection cnn, SqlTransaction trx, int idFactura, IEnumerable<RenglonSubconjunto> renglones)
        {
            bool tieneIdArticulo = ColumnaExiste(cnn, trx, "FacturasDetalle", "IdArticulo");
            bool tieneObjetoImp  = ColumnaExiste(cnn, trx, "FacturasDetalle", "ObjetoImp");
            var colTasaIvaDetalle =
                ColumnaExiste(cnn, trx, "FacturasDetalle", "TasaTrasladoIva") ? "TasaTrasladoIva" :
                ColumnaExiste(cnn, trx, "FacturasDetalle", "TasaIVA") ? "TasaIVA" :
                ColumnaExiste(cnn, trx, "FacturasDetalle", "TasaIva") ? "TasaIva" :
                null;
            bool tieneTasaIvaDetalle = !string.IsNullOrWhiteSpace(colTasaIvaDetalle)
                && !string.Equals(colTasaIvaDetalle, "TasaTrasladoIva", StringComparison.OrdinalIgnoreCase);

            // Las columnas fiscales opcionales de FacturasDetalle se resuelven con
            // DetalleFiscalSnapshot; cacheColFd evita repetir la consulta de
            // existencia de columna por cada renglón.
            var cacheColFd = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
            // Each column's existence is queried at most once per call, and the answer is then
            // reused for every line.
            bool ExisteFD(string col) => cacheColFd.TryGetValue(col, out var v) ? v : cacheColFd[col] = ColumnaExiste(cnn, trx, "FacturasDetalle", col);

            // Datos fiscales por artículo para las columnas opcionales del detalle.
            var snap = DetalleFiscalSnapshot.Resolver(cnn, trx,
                renglones.Select(x => x.IdArticulo));

            foreach (var renglon in renglones)
            {
                // Cálculos de seguridad en base a líneas
                decimal importe = renglon.Subtotal;
                // When the stored subtotal is zero or negative, the amount is rebuilt as quantity
                // times price minus discount, floored at zero. Example: 3 × 20 − 5 = 55; a
                // discount larger than the gross gives 0.
                if (importe <= 0)
                    importe = Math.Max(0, renglon.Cantidad * renglon.PrecioUnitario - renglon.Descuento);

                // The rate is derived as VAT over amount, rounded to 6 places. Example: 16 / 100 =
                // 0.160000. With a zero amount the rate is 0, which avoids dividing by zero.
                decimal tasaIva = importe > 0 ? Math.Round(Math.Max(0, renglon.Iva) / importe, 6) : 0;
                string objetoImp = renglon.Iva > 0 ? "02" : "01";
                // The line total is recomputed as amount plus VAT, not taken from the ticket's
                // Total, so it stays consistent with the adjusted amount.
                decimal total = importe + renglon.Iva;

                var cols = new List<string> { "IdFactura", "ClaveProdServ", "ClaveUnidad", "Descripcion", "Cantidad", "ValorUnitario", "Descuento", "Importe", "IVA", "Total" };
                var vals = new List<string> { "@IdFactura", "@ClaveProdServ", "@ClaveUnidad", "@Descripcion", "@Cantidad", "@ValorUnitario", "@Descuento", "@Importe", "@IVA", "@Total" };

                if (tieneIdArticulo)
                {
                    cols.Add("IdArticulo");
                    vals.Add("@IdArticulo");
                }
                if (tieneObjetoImp)
                {
                    cols.Add("ObjetoImp");
                    vals.Add("@ObjetoImp");
                }
                if (tieneTasaIvaDetalle)
                {
                    // The column name comes only from the fixed candidates above, so the brackets
                    // wrap a known identifier.
                    cols.Add($"[{colTasaIvaDetalle}]");
                    vals.Add("@TasaIva");
                }
                DetalleFiscalSnapshot.AgregarColumnas(cols, vals, ExisteFD);

                string sql = $"INSERT INTO FacturasDetalle ({string.Join(",", cols)}) VALUES ({string.Join(",", vals)})";
                using var cmdInsert = new SqlCommand(sql, cnn, trx);
                cmdInsert.Parameters.AddWithValue("@IdFactura", idFactura);
                cmdInsert.Parameters.AddWithValue("@ClaveProdServ", renglon.ClaveProdServ);
                cmdInsert.Parameters.AddWithValue("@ClaveUnidad", renglon.ClaveUnidad);
                cmdInsert.Parameters.AddWithValue("@Descripcion", string.IsNullOrWhiteSpace(renglon.Descripcion) ? "Concepto" : renglon.Descripcion);
                cmdInsert.Parameters.AddWithValue("@Cantidad", renglon.Cantidad);
                cmdInsert.Parameters.AddWithValue("@ValorUnitario", renglon.PrecioUnitario);
                cmdInsert.Parameters.AddWithValue("@Descuento", renglon.Descuento);
                cmdInsert.Parameters.AddWithValue("@Importe", importe);
                cmdInsert.Parameters.AddWithValue("@IVA", renglon.Iva);
                cmdInsert.Parameters.AddWithValue("@Total", total);
                if (tieneIdArticulo)
                {
                    cmdInsert.Parameters.AddWithValue("@IdArticulo", renglon.IdArticulo > 0 ? renglon.IdArticulo : (object)DBNull.Value);
                }
                if (tieneObjetoImp)
                {
                    cmdInsert.Parameters.AddWithValue("@ObjetoImp", objetoImp);
                }
                if (tieneTasaIvaDetalle)
                {
                    cmdInsert.Parameters.AddWithValue("@TasaIva", tasaIva);
                }
                DetalleFiscalSnapshot.AgregarParametros(cmdInsert,
                    snap.TryGetValue(renglon.IdArticulo, out var dfs) ? dfs : null, ExisteFD);
                cmdInsert.ExecuteNonQuery();
            }
        }

        private static void RecalcularTotalesFacturaDesdeDetalle(SqlConnection cnn, SqlTransaction trx, int idFactura)
        {
            using var cmd = new SqlCommand(@"
UPDATE f
SET f.Subtotal = x.Subtotal, f.IVA = x.Iva, f.Total = x.Total
FROM Facturas f
CROSS APPLY (
    SELECT ISNULL(SUM(ISNULL(fd.Importe, 0)), 0) AS Subtotal,
           ISNULL(SUM(ISNULL(fd.IVA, 0)), 0) AS Iva,
           ISNULL(SUM(ISNULL(fd.Total, 0)), 0) AS Total
    FROM FacturasDetalle fd WHERE fd.IdFactura = @IdFactura
) x
WHERE f.IdFactura = @IdFactura", cnn, trx);
            cmd.Parameters.AddWithValue("@IdFactura", idFactura);
            cmd.ExecuteNonQuery();
        }

        /// <summary>
        /// Marca el ticket como facturado cuando todos sus renglones facturables están
        /// en el libro mayor y todas sus facturas parciales están timbradas.
        /// </summary>
        public static void MarcarTicketFacturadoSiTotalmenteTimbrado(int idFactura)
        {
            using var conn = IxriZo.Helpers.SqlConnectionFactory.OpenNew();
            if (!Existe(conn, null)) return;
            int idVenta;
            // All rows of one invoice share the same sale, so TOP 1 is enough. An invoice with no
            // ledger rows returns without changes.
            using (var q = new SqlCommand("SELECT TOP 1 IdVenta FROM dbo.FacturasVentasDetalle WHERE IdFactura = @f", conn))
            {
                q.Parameters.AddWithValue("@f", idFactura);
                var o = q.ExecuteScalar();
                if (o == null || o == DBNull.Value) return;
                idVenta = Convert.ToInt32(o);
            }
            // This runs on its own connection with no transaction, after the stamping has been
            // saved elsewhere.
            MarcarTicketFacturadoSiTotalmenteTimbradoPorVenta(conn, null, idVenta);
        }

        private static void MarcarTicketFacturadoSiTotalmenteTimbradoPorVenta(SqlConnection cnn, SqlTransaction? trx, int idVenta)
        {
            // Zero or negative ids, or a schema without Ventas.Facturado, leave the ticket
            // untouched.
            if (idVenta <= 0 || !ColumnaExiste(cnn, trx, "Ventas", "Facturado")) return;
            // Condición de factura NO timbrada: sin UUID real o con UUID pendiente.
            string esTimbrada = ColumnaExiste(cnn, trx, "Facturas", "UUID")
                ? "ISNULL(f.UUID,'') = '' OR f.UUID LIKE 'PEND-%'"
                : ColumnaExiste(cnn, trx, "Facturas", "Estatus")
                    ? "ISNULL(f.Estatus,'') <> 'Timbrada'"
                    : null;
            // With neither a UUID nor an Estatus column there is no way to test stamping, so the
            // ticket is never marked.
            if (esTimbrada == null) return;  // sin forma de saber que está timbrada: no se marca
            // Marking requires two things: no invoiceable line is missing from the ledger, and
            // every invoice in the ledger is stamped. If either condition fails the row is left as
            // it is. The Facturado = 0 guard makes repeated calls harmless.
            using var cmd = new SqlCommand($@"
UPDATE Ventas
SET Facturado = 1
WHERE IdVenta = @v
  AND ISNULL(Facturado, 0) = 0
  -- (a) sin renglones libres: toda línea del ticket está en el libro mayor, salvo el monto de una recarga, que no se factura (M5)
  AND NOT EXISTS (
      SELECT 1 FROM DetalleVentas dv
      LEFT JOIN Articulos a ON a.IdArticulo = dv.IdArticulo
      WHERE dv.IdVenta = @v
        AND {IxriZo.Core.Recargas.FacturaRecarga.CondicionSeFacturaSql("a")}
        AND NOT EXISTS (
            SELECT 1 FROM dbo.FacturasVentasDetalle fvd
            WHERE fvd.IdVenta = dv.IdVenta AND fvd.LineaVenta = dv.Linea
        )
  )
  -- (b) TODAS las facturas parciales del ticket están TIMBRADAS (UUID real, no 'PEND-')
  AND NOT EXISTS (
      SELECT 1
      FROM (SELECT DISTINCT IdFactura FROM dbo.FacturasVentasDetalle WHERE IdVenta = @v) x
      JOIN dbo.Facturas f ON f.IdFactura = x.IdFactura
      WHERE {esTimbrada}
  )", cnn, trx);
            cmd.Parameters.AddWithValue("@v", idVenta);
            cmd.ExecuteNonQuery();
        }

        /// <summary>Compatibilidad: invocación autónoma (abre y cierra su propio SqlConnection/SqlTransaction).</summary>
        public static int LiberarRenglonesDeFacturaCancelada(int idFactura)
        {
            using var cnn = IxriZo.Helpers.SqlConnectionFactory.OpenNew();
            // The table check comes before BeginTransaction, so a missing table returns 0 without
            // opening a transaction.
            if (!Existe(cnn, null)) return 0;
            using var trx = cnn.BeginTransaction();
            try
            {
                int liberados = LiberarRenglonesDeFacturaCancelada(idFactura, cnn, trx);
                trx.Commit();
                return liberados;
            }
            catch
            {
                try { trx.Rollback(); } catch { }
                throw;
            }
        }

        /// <summary>
        /// Para la cancelación de facturas: libera los renglones de la venta
        /// asociados a esta factura (libro mayor) y reabre las ventas que, tras
        /// la liberación, vuelvan a tener algún renglón facturable libre.
        /// Usa el mismo SqlConnection/SqlTransaction que el cambio de estatus
        /// de la factura para ser atómico respecto a él.
        /// </summary>
        public static int LiberarRenglonesDeFacturaCancelada(int idFactura, SqlConnection cnn, SqlTransaction trx)
        {
            if (!Existe(cnn, trx)) return 0;

            var ventasAfectadas = new List<int>();
            // The affected sales are read before the DELETE, because afterwards the ledger no
            // longer links them to this invoice.
            using (var cmdVentas = new SqlCommand(
                "SELECT DISTINCT IdVenta FROM dbo.FacturasVentasDetalle WHERE IdFactura = @f", cnn, trx))
            {
                cmdVentas.Parameters.AddWithValue("@f", idFactura);
                using var rdr = cmdVentas.ExecuteReader();
                while (rdr.Read()) ventasAfectadas.Add(Convert.ToInt32(rdr["IdVenta"]));
            }

            int liberados;
            using (var cmd = new SqlCommand(
                "DELETE FROM dbo.FacturasVentasDetalle WHERE IdFactura = @f", cnn, trx))
            {
                cmd.Parameters.AddWithValue("@f", idFactura);
                // The return value is the number of ledger rows deleted. It is 0 when the invoice
                // had no partial lines or the table is missing.
                liberados = cmd.ExecuteNonQuery();
            }

            if (ColumnaExiste(cnn, trx, "Ventas", "Facturado"))
            {
                // Una venta marcada como facturada se reabre si después de la liberación
                // tiene al menos un renglón facturable que no está en el libro mayor.
                foreach (var idVenta in ventasAfectadas)
                {
                    // Only sales that are marked invoiced and now have a free invoiceable line are
                    // reopened. A sale whose lines are all still covered by other invoices stays
                    // marked.
                    using var cmdReabrir = new SqlCommand(@"
UPDATE Ventas
SET Facturado = 0
WHERE IdVenta = @v
  AND ISNULL(Facturado, 0) = 1
  AND EXISTS (
      SELECT 1 FROM DetalleVentas dv
      LEFT JOIN Articulos a ON a.IdArticulo = dv.IdArticulo
      WHERE dv.IdVenta = @v
        AND " + IxriZo.Core.Recargas.FacturaRecarga.CondicionSeFacturaSql("a") + @"
        AND NOT EXISTS (
            SELECT 1 FROM dbo.FacturasVentasDetalle fvd
            WHERE fvd.IdVenta = dv.IdVenta AND fvd.LineaVenta = dv.Linea)
  )", cnn, trx);
                    cmdReabrir.Parameters.AddWithValue("@v", idVenta);
                    cmdReabrir.ExecuteNonQuery();
                }
            }
            return liberados;
        }

        /// <summary>
        /// ¿Esta factura es COMPLETA sobre un ticket que tiene parciales? Se cumple
        /// cuando la factura no tiene renglones propios en el libro mayor y el
        /// ticket sí tiene renglones registrados ahí. Ante cualquier error, false.
        /// </summary>
        public static bool EsFacturaCompletaSobreTicketConParciales(int idFactura)
        {
            try
            {
                using (var cnn = IxriZo.Helpers.SqlConnectionFactory.OpenNew())
                {
                    // Without the ledger table or Facturas.IdVenta the question cannot be
                    // answered, so the result is false. Any exception also yields false.
                    if (!Existe(cnn, null) || !ColumnaExiste(cnn, null, "Facturas", "IdVenta")) return false;
                    int idVenta;
                    using (var q = new SqlCommand("SELECT ISNULL(IdVenta,0) FROM dbo.Facturas WHERE IdFactura = @f", cnn))
                    {
                        q.Parameters.AddWithValue("@f", idFactura);
                        var o = q.ExecuteScalar();
                        idVenta = o == null || o == DBNull.Value ? 0 : Convert.ToInt32(o);
                    }
                    if (idVenta <= 0) return false;
                    // True only when this invoice has no ledger rows of its own while the same
                    // sale has rows from other invoices.
                    using var cmd = new SqlCommand(@"
SELECT CASE WHEN
        NOT EXISTS (SELECT 1 FROM dbo.FacturasVentasDetalle WHERE IdFactura = @f)
    AND EXISTS     (SELECT 1 FROM dbo.FacturasVentasDetalle WHERE IdVenta   = @v)
    THEN 1 ELSE 0 END", cnn);
                    cmd.Parameters.AddWithValue("@f", idFactura);
                    cmd.Parameters.AddWithValue("@v", idVenta);
                    return Convert.ToInt32(cmd.ExecuteScalar() ?? 0) == 1;
                }
            }
            catch { return false; }
        }

        private static int CrearFacturaDirecta(
            SqlConnection cnn,
            SqlTransaction trx,
            string serie,
            int folio,
            int idCliente,
            int idVenta,
            decimal subtotal,
            decimal iva,
            decimal total,
            string formaPago,
            string metodoPago,
            string usoCfdi,
            string lugarExpedicion)
        {
            // Only columns present in Facturas are written, so one code path works with different
            // table layouts.
            var columnasFacturas = ObtenerColumnasTabla(cnn, trx, "Facturas");
            var valores = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase);

            Add("Serie", serie);
            Add("Folio", folio);
            Add("Fecha", HorarioSistema.Ahora());
            Add("IdCliente", idCliente);
            Add("IdVenta", idVenta);
            Add("DocumentoOrigenId", idVenta);
            Add("TipoDocumentoOrigen", "VENTA");
            Add("Subtotal", subtotal);
            Add("IVA", iva);
            Add("Total", total);
            Add("FormaPago", formaPago);
            Add("MetodoPago", metodoPago);
            Add("UsoCFDI", usoCfdi);
            Add("LugarExpedicion", lugarExpedicion);
            Add("Moneda", "MXN");
            Add("TipoCambio", 1m);
            Add("Estatus", "Pendiente Timbrado");
            // A "PEND-" UUID keeps the column non-empty and unique before stamping. The marking
            // query treats this prefix as not stamped.
            Add("UUID", $"PEND-{Guid.NewGuid():N}");

            // An empty dictionary would produce an INSERT with no columns, so the method stops
            // with an error instead.
            if (valores.Count == 0)
                throw new InvalidOperationException("No se pudo preparar inserción en tabla Facturas.");

            var cols = string.Join(", ", valores.Keys.Select(c => "[" + c + "]"));
            var vals = string.Join(", ", valores.Keys.Select((_, i) => $"@p{i}"));
            using var cmd = new SqlCommand(
                $"INSERT INTO Facturas ({cols}) VALUES ({vals}); SELECT CAST(SCOPE_IDENTITY() AS INT);",
                cnn, trx);
            int p = 0;
            foreach (var kv in valores)
                cmd.Parameters.AddWithValue($"@p{p++}", kv.Value ?? DBNull.Value);
            // SCOPE_IDENTITY returns the identity created by this INSERT within this batch, not
            // one created by triggers.
            return Convert.ToInt32(cmd.ExecuteScalar());

            void Add(string columna, object? valor)
            {
                if (columnasFacturas.Contains(columna))
                    valores[columna] = valor;
            }
        }

        private static void AplicarOrigenFactura(SqlConnection cnn, SqlTransaction trx, int idFactura, int idVenta)
        {
            if (!ColumnaExiste(cnn, trx, "Facturas", "DocumentoOrigenId") ||
                !ColumnaExiste(cnn, trx, "Facturas", "TipoDocumentoOrigen"))
                return;

            using var cmd = new SqlCommand(
                "UPDATE Facturas SET DocumentoOrigenId = @IdVenta, TipoDocumentoOrigen = @Tipo WHERE IdFactura = @IdFactura",
                cnn, trx);
            cmd.Parameters.AddWithValue("@IdVenta", idVenta);
            cmd.Parameters.AddWithValue("@Tipo", "VENTA");
            cmd.Parameters.AddWithValue("@IdFactura", idFactura);
            cmd.ExecuteNonQuery();
        }

        private static void AplicarObservaciones(SqlConnection cnn, SqlTransaction trx, int idFactura, string? observaciones)
        {
            // The first existing column in this order receives the notes. If none exists, the
            // notes are dropped.
            string? colObs = new[] { "Observaciones", "Comentario", "Comentarios", "Notas", "Nota" }
                .FirstOrDefault(c => ColumnaExiste(cnn, trx, "Facturas", c));
            if (string.IsNullOrWhiteSpace(colObs))
                return;

            using var cmd = new SqlCommand(
                "UPDATE Facturas SET [" + colObs + "] = @Obs WHERE IdFactura = @IdFactura",
                cnn, trx);
            // Null notes are stored as an empty string, never as NULL.
            cmd.Parameters.AddWithValue("@Obs", (observaciones ?? string.Empty).Trim());
            cmd.Parameters.AddWithValue("@IdFactura", idFactura);
            cmd.ExecuteNonQuery();
        }

        private static HashSet<string> ObtenerColumnasTabla(SqlConnection cnn, SqlTransaction trx, string tabla)
        {
            var cols = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            using var cmd = new SqlCommand(@"SELECT name FROM sys.columns WHERE object_id = OBJECT_ID(@tb, 'U')", cnn, trx);
            // OBJECT_ID with type 'U' makes a missing table or a view give an empty set instead of
            // an error.
            cmd.Parameters.AddWithValue("@tb", "dbo." + tabla);
            using var rdr = cmd.ExecuteReader();
            while (rdr.Read())
                cols.Add(rdr.GetString(0));
            return cols;
        }

        private static bool ColumnaExiste(SqlConnection cnn, SqlTransaction? trx, string tabla, string columna)
        {
            using var cmd = new SqlCommand(@"SELECT CASE WHEN COL_LENGTH(@tabla, @columna) IS NULL THEN 0 ELSE 1 END", cnn, trx);
            cmd.Parameters.AddWithValue("@tabla", "dbo." + tabla);
            cmd.Parameters.AddWithValue("@columna", columna);
            return Convert.ToInt32(cmd.ExecuteScalar() ?? 0) == 1;
        }
    }
}
