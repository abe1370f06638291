using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Data.SqlClient;
using IxriZo.Core.Inventario;
using IxriZo.Inventario;
using IxriZo.Core.Fiscal;
using IxriZo.Clientes;
using IxriZo.Helpers;

namespace IxriZo.CFDI
{
    internal sealed partial class CfdiService
    {
        private static bool TablaExiste(string tabla, SqlTransaction trx = null)
        {
            if (trx != null)
            {
                using var cmd = new SqlCommand("SELECT CASE WHEN OBJECT_ID(@obj, 'U') IS NULL THEN 0 ELSE 1 END", trx.Connection, trx);
                cmd.Parameters.AddWithValue("@obj", "dbo." + tabla);
                return Convert.ToInt32(cmd.ExecuteScalar()) == 1;
            }

            using var cnn = SqlConnectionFactory.OpenNew("TablaExiste");
            using var cmd2 = new SqlCommand("SELECT CASE WHEN OBJECT_ID(@obj, 'U') IS NULL THEN 0 ELSE 1 END", cnn);
            cmd2.Parameters.AddWithValue("@obj", "dbo." + tabla);
            return Convert.ToInt32(cmd2.ExecuteScalar()) == 1;
        }

        /// <summary>
        /// Runs entirely inside the caller's transaction and writes nothing until every check has
        /// passed. A throw from here leaves no stock movement, and the caller's rollback also drops
        /// the credit note.
        /// </summary>
        private static void RegresarArticulosInventario(int idFacturaOrigen, int idNotaCredito, int idVentaOrigen, string motivo, IReadOnlyCollection<NotaCreditoDetalleInput> detalleParcial, SqlTransaction trx)
        {
            // A sale id above zero means the note comes from a sales ticket. Otherwise the invoice
            // itself is the stock origin, and the origin type changes which ledger lines
            // LeerPlanReversa returns.
            bool esVenta = idVentaOrigen > 0;
            int origenDocumental = esVenta ? idVentaOrigen : idFacturaOrigen;
            string tipoOrigen = esVenta ? "NotaVenta" : "FacturaDirecta";

            // Toda la operación corre en el trx recibido del llamador: o entran el
            // CFDI de la NC y el regreso a stock juntos, o ninguno de los dos
            IReadOnlyList<ReversaLinea> plan = InventarioService.LeerPlanReversa(origenDocumental, tipoOrigen, trx);

            // Re-emparejar el documento ORIGINAL no recupera mercancía que otro documento ya regresó
            // (devoluciones, otras notas de crédito, cancelación del ticket): sólo queda el saldo neto.
            var disponibles = new List<ReversaLinea>();
            // Only lines with a positive remaining quantity can go back. Zero or negative lines
            // were already returned by another document.
            foreach (ReversaLinea l in plan)
                if (l.Cantidad > 0) disponibles.Add(l);

            // If nothing remains, returning stock again would count goods twice. The note must
            // then be issued without the return option.
            if (disponibles.Count == 0)
                throw new InvalidOperationException(
                    "No queda mercancía de este documento por regresar al inventario: ya volvió al almacén " +
                    "(por una devolución, otra nota de crédito o la cancelación del ticket).\n\n" +
                    "Genere la nota de crédito SIN la casilla \"Regresar artículos al inventario\": " +
                    "acreditarla otra vez dejaría el almacén con existencia que no está en el anaquel.");

            var regresar = new List<ReversaLinea>();
            // A null or empty detail means a full return of every remaining lot.
            if (detalleParcial == null || detalleParcial.Count == 0)
            {
                // Todo: TODA la mercancía que salió (lote por lote).
                regresar.AddRange(disponibles);
            }
            else
            {
                // Devolución parcial: el operador eligió los artículos, pero SEGUIMOS regresando lote por lote
                // (antes se agrupaba por artículo y se perdían lotes/caducidad): no se afecta un surtido de otro lote.
                // Regla dura: no se puede regresar lo que el ticket nunca sacó ni lo que otro documento ya devolvió.
                System.Collections.Generic.IReadOnlyDictionary<int, decimal> porRegresar =
                    ReversaInventarioPlan.DisponiblePorArticulo(
                        LedgerDe(disponibles, tipoOrigen),
                        tipoOrigen);

                var excedentes = new List<string>();
                var pedidos = new Dictionary<int, decimal>();
                foreach (NotaCreditoDetalleInput item in detalleParcial)
                {
                    // Lines with no article or with a zero or negative quantity are skipped
                    // silently. They neither count as excess nor return anything.
                    if (item.IdArticulo <= 0 || item.CantidadDevolver <= 0) continue;
                    // When the article is missing from the dictionary, TryGetValue leaves queda at
                    // 0. Any positive request for an article the document never moved is then
                    // reported as excess.
                    porRegresar.TryGetValue(item.IdArticulo, out decimal queda);
                    pedidos.TryGetValue(item.IdArticulo, out decimal previo);
                    queda -= previo;

                    // Se exige lo que el CLIENTE está devolviendo (CantidadDevolver), no el remanente: si lo
                    // ya regresado deja menos de lo pedido, NO se genera la nota con media mercancía callada.
                    if (item.CantidadDevolver > queda)
                    {
                        excedentes.Add($"• {NombreArticulo(item.IdArticulo, trx)}: se piden {item.CantidadDevolver:N4}, " +
                                       $"quedan {queda:N4} por regresar");
                        // Keeps checking the other lines so the operator sees every excess at
                        // once. For example, asking for 5 when 3 remain adds one line, and the
                        // loop goes on.
                        continue;
                    }

                    // The accepted quantity is accumulated per article and spread over the lots
                    // once, after every line has been checked.
                    pedidos[item.IdArticulo] = previo + item.CantidadDevolver;
                }

                // Throws before any AsentarReversa call, so a single excess line blocks the whole
                // return and the note.
                if (excedentes.Count > 0)
                    throw new InvalidOperationException(
                        "No se puede regresar al inventario más de lo que queda del documento " +
                        "(lo demás ya volvió por una devolución, otra nota de crédito o la cancelación del ticket):\n\n" +
                        string.Join("\n", excedentes) +
                        "\n\nNO se generó la nota de crédito. Ajuste las cantidades, o genérela sin la casilla " +
                        "\"Regresar artículos al inventario\".");

                // Repartir spreads the requested quantity over the available lots, so each
                // movement keeps its own lot line.
                foreach (KeyValuePair<int, decimal> p in pedidos)
                    regresar.AddRange(ReversaInventarioPlan.Repartir(disponibles, p.Key, p.Value));
            }

            // Falls back to user id 1 when there is no current user.
            int idUsuario = Program.UsuarioActual?.IdUsuario ?? 1;
            string observ = string.IsNullOrWhiteSpace(motivo)
                ? "Entrada por nota de crédito #" + idNotaCredito
                : "Entrada por nota de crédito #" + idNotaCredito + ": " + motivo.Trim();

            foreach (ReversaLinea l in regresar)
            {
                // Lines with zero quantity from the split are not posted.
                if (l.Cantidad <= 0) continue;
                InventarioService.AsentarReversa(l, origenDocumental, "NotaCredito", idUsuario, observ, trx);
            }
        }

        // Las líneas de reversa como movimientos del ledger, con el primer origen del conjunto del
        // documento (o el propio documento si el conjunto está vacío)
        private static IEnumerable<MovimientoLedger> LedgerDe(IEnumerable<ReversaLinea> lineas, string origenDocumento)
        {
            // Only the first element of the set is used as the origin. An empty set falls back to
            // the document type itself.
            IReadOnlyList<string> conjunto = ReversaInventarioPlan.ConjuntoPara(origenDocumento).Item1;
            string origen = conjunto.Count > 0 ? conjunto[0] : origenDocumento;
            foreach (ReversaLinea l in lineas)
                yield return new MovimientoLedger(
                    'T', origen, l.IdArticulo, l.IdAlmacen,
                    l.Cantidad, l.IdArticuloTalla, l.CantidadAuxiliar);
        }

        // Nombre legible para los mensajes (la operación ya está en curso: si el SELECT falla, se omite)
        private static string NombreArticulo(int idArticulo, SqlTransaction trx)
        {
            // The lookup must never hide the real error message being built. Any failure returns
            // the generic label instead.
            try
            {
                using var cmd = new SqlCommand(
                    "SELECT TOP 1 LTRIM(RTRIM(ISNULL(Clave,''))) + ' - ' + ISNULL(Nombre,'') " +
                    "FROM dbo.Articulos WHERE IdArticulo = @id", trx.Connection, trx);
                cmd.Parameters.AddWithValue("@id", idArticulo);
                var nombre = cmd.ExecuteScalar()?.ToString() ?? string.Empty;
                // The SELECT always inserts " - ", so an article with blank Clave and Nombre comes
                // back as " - ". Stripping dashes and spaces detects that case, which then gets
                // the generic label.
                return string.IsNullOrWhiteSpace(nombre.Replace("-", "").Trim())
                    ? "Artículo " + idArticulo : nombre;
            }
            catch { return "Artículo " + idArticulo; }
        }

        /// <summary>
        /// Factura (de ingresos) TIMBRADA amparada por el TICKET de venta dado. El ticket de
        /// mostrador puede facturarse por la vía manual (Facturas.IdVenta) o DESPUÉS
        /// (FacturasVentas). 0 si no la hay. NUNCA lanza: ante la duda, 0.
        /// </summary>
        public static int ObtenerFacturaTimbradaDeVenta(int idVenta)
        {
            // Ids of zero or below cannot belong to a ticket, so they return 0 without a database
            // call.
            if (idVenta <= 0) return 0;
            try
            {
                using var cnn = SqlConnectionFactory.OpenNew("ObtenerFacturaTimbradaDeVenta");

                // A) vía manual: Facturas.IdVenta (si la columna existe). La NOTA DE CRÉDITO
                //    también se guarda con IdVenta: se excluye por su serie (NC...), junto con
                //    las canceladas y las que aún no tienen UUID definitivo.
                bool tieneIdVenta;
                // Checking the column first keeps older databases without Facturas.IdVenta
                // working; they use only path B.
                using (var c = new SqlCommand("SELECT CASE WHEN COL_LENGTH('dbo.Facturas','IdVenta') IS NULL THEN 0 ELSE 1 END", cnn))
                    tieneIdVenta = Convert.ToInt32(c.ExecuteScalar() ?? 0) == 1;
                if (tieneIdVenta)
                {
                    using (var cmd = new SqlCommand(@"
SELECT TOP 1 f.IdFactura FROM Facturas f
WHERE f.IdVenta = @v AND ISNULL(f.UUID,'') <> '' AND f.UUID NOT LIKE 'PEND-%'
      AND ISNULL(f.Cancelada, 0) = 0 AND UPPER(LTRIM(ISNULL(f.Serie,''))) NOT LIKE 'NC%'
ORDER BY f.IdFactura DESC", cnn))
                    {
                        cmd.Parameters.AddWithValue("@v", idVenta);
                        object o = cmd.ExecuteScalar();
                        // The manual path wins. FacturasVentas is read only when it finds nothing,
                        // and within each path the highest IdFactura is taken.
                        if (o != null && o != DBNull.Value) return Convert.ToInt32(o);
                    }
                }

                // B) vía FacturasVentas (el ticket se facturó después), con los mismos filtros
                bool tieneFV;
                // Same tolerance for databases without the FacturasVentas table.
                using (var c = new SqlCommand("SELECT CASE WHEN OBJECT_ID('dbo.FacturasVentas','U') IS NULL THEN 0 ELSE 1 END", cnn))
                    tieneFV = Convert.ToInt32(c.ExecuteScalar() ?? 0) == 1;
                if (tieneFV)
                {
                    using (var cmd = new SqlCommand(@"
SELECT TOP 1 f.IdFactura
FROM FacturasVentas fv
INNER JOIN Facturas f ON f.IdFactura = fv.IdFactura
WHERE fv.IdVenta = @v AND ISNULL(f.UUID,'') <> '' AND f.UUID NOT LIKE 'PEND-%'
      AND ISNULL(f.Cancelada, 0) = 0 AND UPPER(LTRIM(ISNULL(f.Serie,''))) NOT LIKE 'NC%'
ORDER BY f.IdFactura DESC", cnn))
                    {
                        cmd.Parameters.AddWithValue("@v", idVenta);
                        object o = cmd.ExecuteScalar();
                        if (o != null && o != DBNull.Value) return Convert.ToInt32(o);
                    }
                }
            }
            catch (Exception ex)
            {
                // Errors are only logged, and the method ends at return 0, as the summary
                // promises.
                IxriZo.Helpers.AppLogger.Debug("[CfdiService.ObtenerFacturaTimbradaDeVenta] " + ex.Message);
            }
            return 0;
        }

        /// <summary>
        /// El abono (crédito) a aplicar tras emitir la NC — el total menos lo que el cliente
        /// ya recibió por la venta: lo compensado por reparación de saldo, otras NC vivas sobre la
        /// misma factura y sus abonos manuales. La decisión final es de NotaCreditoAbono.
        /// </summary>
        private static decimal AbonoNotaTrasDevoluciones(SqlConnection cnn, SqlTransaction trx,
            int idVentaOrigen, int idFacturaOrigen, int idNotaCredito, decimal totalNota, out string aviso)
        {
            aviso = string.Empty;

            // La venta de la NC, o las ventas que ampara la factura origen
            int[] ventas = idVentaOrigen > 0
                ? new[] { idVentaOrigen }
                : VentaFacturadaService.VentasDeFactura(cnn, trx, idFacturaOrigen)
                    .Where(v => v > 0).Distinct().ToArray();
            // With no ticket behind the note there is nothing already paid to subtract, so the
            // full total is credited.
            if (ventas.Length == 0) return totalNota; // factura directa sin ticket: sin cálculo de saldo

            // Builds one placeholder per sale. For example, sales {12, 40} give "@v0,@v1", and the
            // values are bound inside the lambda, never concatenated into the SQL.
            string inV = string.Join(",", ventas.Select((_, i) => "@v" + i));

            // Lo ya compensado al cliente por esas ventas (abonado y regresado)
            var desglose = ReparacionSaldoService.LeerCompensado(cnn, trx, inV,
                cmd => { for (int i = 0; i < ventas.Length; i++) cmd.Parameters.AddWithValue("@v" + i, ventas[i]); });
            // With no compensation recorded, nothing was received yet and the full total is
            // credited.
            if (desglose.Count == 0) return totalNota;

            // For example, Abonado 300 plus Regresado 50 across the sales gives yaRecibido 350.
            decimal yaRecibido = desglose.Values.Sum(c => c.Abonado + c.Regresado);

            NotaCreditoAmparoSql.Esquema pareja = NotaCreditoAmparoSql.Detectar(cnn, trx);

            // Otras NC vivas relacionadas con la misma factura origen (sin contar ésta)
            decimal aplicadoCFDI = 0m;
            // Without the relation table there is no way to find sibling notes, so aplicadoCFDI
            // stays 0.
            if (pareja.Relacion)
            {
                string soloVivas = (pareja.Cancelada ? "ISNULL(n.Cancelada,0) = 0 AND " : "")
                    + "ISNULL(n.Estatus,'') NOT LIKE '%cancel%'";
                // DISTINCT on (IdFactura, Total) counts a note once even if it is related to the
                // origin through several rows. ABS adds egress totals as positive whatever their
                // stored sign.
                using (var cmd = new SqlCommand($@"
SELECT ISNULL(SUM(x.Total), 0)
FROM (SELECT DISTINCT n.IdFactura, CONVERT(DECIMAL(18,2), ABS(ISNULL(n.Total, 0))) AS Total
        FROM dbo.RelacionCFDI r
       INNER JOIN dbo.Facturas n ON n.IdFactura = r.IdFacturaRelacionada
       WHERE r.IdFacturaOrigen = @o AND n.IdFactura <> @nc
         AND {NotaCreditoAmparoSql.EsEgreso(pareja.TipoComprobante, pareja.Serie, "n")}
         AND {soloVivas}) x", cnn, trx))
                {
                    cmd.Parameters.AddWithValue("@o", idFacturaOrigen);
                    // Excludes the note being issued so its own total is not subtracted from
                    // itself.
                    cmd.Parameters.AddWithValue("@nc", idNotaCredito);
                    aplicadoCFDI = Convert.ToDecimal(cmd.ExecuteScalar() ?? 0m);
                }
            }

            // Abonos MANUALES por NC apoyados en RelacionCFDI
            decimal abonosManuales = 0m;
            if (pareja.Relacion)
            {
                // On databases without MovimientosClientes.Activo every movement counts; with it,
                // only active ones count.
                bool actColumn = ExisteColumnaTx(cnn, trx, "MovimientosClientes", "Activo");
                // Manual credits are tied to sibling notes only by the text of Observaciones. The
                // "(" after the id keeps note #12 from matching the text of note #123.
                using var cmd = new SqlCommand($@"
SELECT ISNULL(SUM(ABS(ISNULL(m.Monto, 0))), 0)
  FROM dbo.MovimientosClientes m
 WHERE ISNULL(m.Concepto, '') = @c
   {(actColumn ? "AND ISNULL(m.Activo, 1) = 1" : "")}
   AND EXISTS (SELECT 1 FROM dbo.RelacionCFDI r
                WHERE r.IdFacturaOrigen = @o AND r.IdFacturaRelacionada <> @nc
                  AND m.Observaciones LIKE N'Abono por nota de crédito #' + CONVERT(NVARCHAR(20), r.IdFacturaRelacionada) + N' (%')", cnn, trx);
                cmd.Parameters.AddWithValue("@c", "NotaCredito");
                cmd.Parameters.AddWithValue("@o", idFacturaOrigen);
                // Excludes credits already written for this same note.
                cmd.Parameters.AddWithValue("@nc", idNotaCredito);
                abonosManuales = Convert.ToDecimal(cmd.ExecuteScalar() ?? 0m);
            }

            IxriZo.Core.Fiscal.NotaCreditoAbono.Resultado decision =
                IxriZo.Core.Fiscal.NotaCreditoAbono.Decidir(totalNota, yaRecibido, aplicadoCFDI, abonosManuales);
            aviso = decision.Motivo;
            return decision.Abono;
        }

        /// <summary>La columna existe (COL_LENGTH con parámetros, dentro de la transacción).</summary>
        private static bool ExisteColumnaTx(SqlConnection cnn, SqlTransaction trx, string tabla, string columna)
        {
            using var cmd = new SqlCommand("SELECT CASE WHEN COL_LENGTH(@t, @c) IS NULL THEN 0 ELSE 1 END", cnn, trx);
            cmd.Parameters.AddWithValue("@t", "dbo." + tabla);
            cmd.Parameters.AddWithValue("@c", columna);
            return Convert.ToInt32(cmd.ExecuteScalar()) == 1;
        }

        /// <summary>
        /// Revisión del tope de la nota de crédito. Comparte el trx de la operación y lee la factura
        /// raíz con UPDLOCK/HOLDLOCK, así que una NC concurrente sobre la misma raíz espera al commit y
        /// cuenta la NC ya emitida. Suma las NC vivas relacionadas con la raíz y deja la decisión a
        /// NotaCreditoTope.
        /// </summary>
        private static IxriZo.Core.Fiscal.NotaCreditoTope.Veredicto RevisarTopeNotaCredito(
            SqlConnection cnn, SqlTransaction trx, int idFacturaOrigen, decimal totalNota)
        {
            NotaCreditoAmparoSql.Esquema esq = NotaCreditoAmparoSql.Detectar(cnn, trx);
            // {0} is filled with the table alias by string.Format. Without the Cancelada column,
            // every root reads as not cancelled by flag, and only Estatus can mark it cancelled.
            string canc = esq.Cancelada ? "CAST(ISNULL({0}.Cancelada,0) AS INT)" : "0";
            // Without TipoComprobante an empty type is passed, leaving EsEgreso to decide from the
            // series.
            string tipo = esq.TipoComprobante
                ? "ISNULL(CONVERT(NVARCHAR(5), {0}.TipoComprobante), '')" : "CAST('' AS NVARCHAR(5))";

            string etiqueta;
            decimal totalOrigen;
            bool raizCancelada;
            bool raizTimbrada;
            bool raizEsEgreso;
            using (var cmd = new SqlCommand($@"
SELECT LTRIM(RTRIM(ISNULL(CONVERT(NVARCHAR(30), f.Serie),'') + ISNULL(CONVERT(NVARCHAR(30), f.Folio),''))),
       ISNULL(f.Total, 0), {string.Format(canc, "f")}, ISNULL(f.Estatus,''), ISNULL(f.UUID,''),
       ISNULL(CONVERT(NVARCHAR(30), f.Serie),''), {string.Format(tipo, "f")}
FROM dbo.Facturas f WITH (UPDLOCK, HOLDLOCK)
WHERE f.IdFactura = @o", cnn, trx))
            {
                cmd.Parameters.AddWithValue("@o", idFacturaOrigen);
                using var rd = cmd.ExecuteReader();
                // A missing origin returns a rejecting verdict instead of throwing, so the caller
                // handles it like any other refusal.
                if (!rd.Read())
                    return new IxriZo.Core.Fiscal.NotaCreditoTope.Veredicto(false, 0m,
                        $"No existe la factura origen {idFacturaOrigen}.");
                etiqueta = rd.GetString(0);
                totalOrigen = Convert.ToDecimal(rd.GetValue(1));
                string estatus = rd.GetString(3);
                // The root is treated as cancelled if either the flag is 1 or Estatus contains
                // "cancel" in any letter case.
                raizCancelada = Convert.ToInt32(rd.GetValue(2)) == 1
                    || estatus.IndexOf("cancel", StringComparison.OrdinalIgnoreCase) >= 0;
                // Only a UUID that parses as a GUID counts as stamped. Empty or "PEND-..." values
                // do not.
                raizTimbrada = Guid.TryParse(rd.GetString(4).Trim(), out _);
                raizEsEgreso = TimbradoUnicoTicket.EsEgreso(rd.GetString(6), rd.GetString(5));
            }

            // Without the relation table nothing already issued is known, so yaEmitido stays 0.
            decimal yaEmitido = 0m;
            if (esq.Relacion)
            {
                // Cuenta lo YA EMITIDO y VIVO: lo cancelado no resta del tope
                string soloVivas = (esq.Cancelada ? "ISNULL(n.Cancelada,0) = 0 AND " : "")
                    + "ISNULL(n.Estatus,'') NOT LIKE '%cancel%'";
                // Unlike the credit calculation, this sum has no exclusion for a current note id.
                // It counts every live egress already related to the root.
                using (var cmd = new SqlCommand($@"
SELECT ISNULL(SUM(x.Total), 0)
FROM (SELECT DISTINCT n.IdFactura, CONVERT(DECIMAL(18,2), ABS(ISNULL(n.Total, 0))) AS Total
        FROM dbo.RelacionCFDI r
       INNER JOIN dbo.Facturas n ON n.IdFactura = r.IdFacturaRelacionada
       WHERE r.IdFacturaOrigen = @o
         AND {NotaCreditoAmparoSql.EsEgreso(esq.TipoComprobante, esq.Serie, "n")}
         AND {soloVivas}) x", cnn, trx))
                {
                    cmd.Parameters.AddWithValue("@o", idFacturaOrigen);
                    yaEmitido = Convert.ToDecimal(cmd.ExecuteScalar() ?? 0m);
                }
            }

            return IxriZo.Core.Fiscal.NotaCreditoTope.Decidir(
                new IxriZo.Core.Fiscal.NotaCreditoTope.Origen(
                    etiqueta, totalOrigen, raizCancelada, raizTimbrada, raizEsEgreso, yaEmitido),
                totalNota);
        }

        /// <summary>
        /// Timbra bajo un candado de sesión (sp_getapplock) por factura. Si no se puede tomar en 3 s,
        /// otra caja (o el reintento automático) ya está timbrando ese documento y no se vuelve a timbrar.
        /// </summary>
        public async Task<TimbradoResult> TimbrarFactura(int idFactura)
        {
            // One lock name per invoice, so stamping different invoices never blocks.
            string recurso = "IxriZo-Timbrar-Factura-" + idFactura;
            // The lock is owned by this dedicated session. The connection must stay open until the
            // finally block, or the lock is released early.
            SqlConnection cnnCandado = null;
            try
            {
                cnnCandado = IxriZo.Helpers.SqlConnectionFactory.OpenNew("TimbrarFactura");
                using (var cmd = new SqlCommand("sp_getapplock", cnnCandado) { CommandType = System.Data.CommandType.StoredProcedure })
                {
                    cmd.Parameters.AddWithValue("@Resource", recurso);
                    cmd.Parameters.AddWithValue("@LockMode", "Exclusive");
                    cmd.Parameters.AddWithValue("@LockOwner", "Session");
                    cmd.Parameters.AddWithValue("@LockTimeout", 3000); // ms
                    var ret = cmd.Parameters.Add("@ret", System.Data.SqlDbType.Int);
                    ret.Direction = System.Data.ParameterDirection.ReturnValue;
                    cmd.ExecuteNonQuery();
                    // 0 o 1 = concedido; <0 = no se pudo tomar en 3 s
                    if (Convert.ToInt32(ret.Value) < 0)
                        return new TimbradoResult
                        {
                            Exitoso = false,
                            Error = "Otra caja (o el reintento automático) está timbrando esta factura en este momento. "
                                  + "Espere unos segundos y revise su estado antes de volver a intentar."
                        };
                }
                // Candado tomado: el timbrado corre mientras esta cnn mantiene el candado de Session
                return await TimbrarFacturaInterno(idFactura);
            }
            catch (Exception ex)
            {
                // Sin candado NO se timbra
                IxriZo.Helpers.AppLogger.Warn($"[CfdiService.TimbrarFactura] Candado de la factura {idFactura}: {ex.Message}");
                return new TimbradoResult { Exitoso = false, Error = "No se pudo tomar el candado de la factura para timbrarla: " + ex.Message };
            }
            finally
            {
                // Runs on every exit path, including the early return when the lock was not
                // granted.
                if (cnnCandado != null)
                {
                    try
                    {
                        using var cmd = new SqlCommand("sp_releaseapplock", cnnCandado) { CommandType = System.Data.CommandType.StoredProcedure };
                        cmd.Parameters.AddWithValue("@Resource", recurso);
                        cmd.Parameters.AddWithValue("@LockOwner", "Session");
                        cmd.ExecuteNonQuery();
                    }
                    catch { }
                    cnnCandado.Dispose(); // cerrar la sesión libera también el candado si el release falló
                }
            }
        }

        /// <summary>
        /// El SAT acepta el UUID UNA vez: la MISMA VENTA no puede quedar facturada con DOS facturas
        /// vigentes. Reúne las facturas de los tickets que ampara esta factura y deja la decisión
        /// a TimbradoUnicoTicket, distinguiendo las NOTAS DE CRÉDITO (egresos), que no amparan el ticket.
        /// </summary>
        private static IxriZo.Core.Fiscal.TimbradoUnicoTicket.Veredicto RevisarTicketSinOtraFacturaViva(
            SqlConnection cnn, int idFactura)
        {
            try
            {
                // No transaction is passed; these reads run on the plain connection.
                var ventasDeLaFactura = VentaFacturadaService.VentasDeFactura(cnn, null, idFactura);
                if (ventasDeLaFactura.Count == 0) // factura directa: no ampara tickets
                    return new IxriZo.Core.Fiscal.TimbradoUnicoTicket.Veredicto(true,
                        "Factura directa: no ampara tickets.", null);

                var fs = new Dictionary<int, VentaFacturadaService.FacturaDelTicket>();
                // Keyed by IdFactura, so an invoice covering several tickets appears once even
                // though each ticket lists it.
                foreach (int v in ventasDeLaFactura)
                    foreach (var f in VentaFacturadaService.Evaluar(cnn, null, v).Facturas)
                        fs[f.IdFactura] = f; // única: ninguna factura del ticket se repite
                Dictionary<int, bool> egreso =
                    LeerEsEgreso(cnn, fs.Keys.Concat(new[] { idFactura }).Distinct().ToList());

                // If the invoice is not among its tickets' invoices, it is treated as not partial.
                bool esParcial = fs.TryGetValue(idFactura, out var propia) && propia.EsParcial;
                var hermanas = fs.Values
                    .Where(f => f.IdFactura != idFactura)
                    .Select(f => new IxriZo.Core.Fiscal.TimbradoUnicoTicket.Hermana(
                        f.IdFactura, f.Documento, f.Uuid,
                        // cancelada: la que ya no está vigente
                        !f.Vigente,
                        f.Timbrada, f.CancelacionEnProceso, f.EsParcial,
                        // una NOTA DE CRÉDITO no ampara el ticket
                        egreso.TryGetValue(f.IdFactura, out var eg) && eg));
                // An invoice with no entry in the egress map counts as income.
                return IxriZo.Core.Fiscal.TimbradoUnicoTicket.Decidir(
                    egreso.TryGetValue(idFactura, out var esEgresoPropia) && esEgresoPropia, esParcial, hermanas);
            }
            catch (Exception ex)
            {
                // Si NO se puede revisar, NO se timbra: un fallo de lectura no es permiso para duplicar
                IxriZo.Helpers.AppLogger.Warn($"[CfdiService.TimbrarFactura] No se pudo revisar si el ticket de la factura {idFactura} ya tiene otra factura viva: {ex.Message}");
                return new IxriZo.Core.Fiscal.TimbradoUnicoTicket.Veredicto(false,
                    "No se timbra: no se pudo revisar si el ticket de esta factura ya tiene otra factura viva (" + ex.Message + "). " +
                    "Vuelva a intentar en un momento; si sigue, avise a soporte.", null);
            }
        }

        /// <summary>
        /// Si el último intento registrado de la factura quedó AMBIGUO y sin éxito (no se sabe si el PAC
        /// la timbró), devuelve el motivo para bloquear su edición hasta aclararlo; null en otro caso
        /// o si no se puede leer.
        /// </summary>
        internal static string MotivoBloqueoPorIntentoAmbiguo(int idFactura, string documento)
        {
            try
            {
                using var cnn = SqlConnectionFactory.OpenNew("MotivoBloqueoPorIntentoAmbiguo");
                using var cmd = new SqlCommand(@"
IF OBJECT_ID('dbo.CFDILog','U') IS NOT NULL AND COL_LENGTH('dbo.CFDILog','CodigoError') IS NOT NULL
    SELECT TOP 1 ISNULL(CodigoError,''), CAST(Exitoso AS INT) FROM dbo.CFDILog
    WHERE TipoDocumento = 'Factura' AND IdDocumento = @id ORDER BY IdLog DESC", cnn);
                cmd.Parameters.AddWithValue("@id", idFactura);
                using var rd = cmd.ExecuteReader();
                // If the log table or CodigoError column is missing, the IF returns no result set.
                // Read is then false and the method returns null, as it does when there are no
                // rows.
                if (!rd.Read()) return null;
                // Editing is blocked only when the latest attempt has code AMBIGUO and Exitoso is
                // 0. An older ambiguous attempt followed by another one does not block.
                return string.Equals(rd.GetString(0).Trim(), "AMBIGUO", StringComparison.OrdinalIgnoreCase)
                    && rd.GetInt32(1) == 0
                        ? TimbradoAmbiguo.MotivoBloqueoEdicion(documento)
                        : null;
            }
            catch (Exception ex)
            {
                IxriZo.Helpers.AppLogger.Debug("[CfdiService.MotivoBloqueoPorIntentoAmbiguo] " + ex.Message);
                return null;
            }
        }

        /// <summary>IdFactura → es EGRESO (NC, tipo 'E')? Una sola lectura SQL para cualquier cantidad de candidatas.</summary>
        private static Dictionary<int, bool> LeerEsEgreso(SqlConnection cnn, IReadOnlyList<int> ids)
        {
            var salida = new Dictionary<int, bool>();
            // An empty list returns an empty map without a query, which also avoids producing an
            // invalid "IN ()".
            if (ids.Count == 0) return salida;
            bool tieneTipo;
            using (var c = new SqlCommand(
                "SELECT CASE WHEN COL_LENGTH('dbo.Facturas','TipoComprobante') IS NULL THEN 0 ELSE 1 END", cnn))
                tieneTipo = Convert.ToInt32(c.ExecuteScalar() ?? 0) == 1;
            // One placeholder per id, for example three ids give "@f0,@f1,@f2". The ids are bound
            // as parameters rather than concatenated into the SQL.
            var nombres = ids.Select((_, i) => "@f" + i).ToList();
            using var cmd = new SqlCommand(
                "SELECT IdFactura, ISNULL(CONVERT(NVARCHAR(30), Serie), ''), "
                + (tieneTipo ? "ISNULL(CONVERT(NVARCHAR(5), TipoComprobante), '')" : "CAST('' AS NVARCHAR(5))")
                + " FROM dbo.Facturas WHERE IdFactura IN (" + string.Join(",", nombres) + ")", cnn);
            for (int i = 0; i < ids.Count; i++)
                cmd.Parameters.AddWithValue(nombres[i], ids[i]);
            using var rd = cmd.ExecuteReader();
            while (rd.Read())
                salida[Convert.ToInt32(rd[0])] =
                    TimbradoUnicoTicket.EsEgreso(rd.GetString(2), rd.GetString(1));
            return salida;
        }
    }
}
