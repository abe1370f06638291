using System;
using System.Collections.Generic;
using System.Data;
using IxriZo.Core.Cajas;
using Microsoft.Data.SqlClient;
using System.Linq;
using IxriZo;
using IxriZo.Helpers;
using DTable = System.Data.DataTable;

namespace IxriZo.Cajas
{
    public static partial class CajaService
    {
        /// <summary>
        /// Calcula el crédito otorgado del turno (lo vendido a crédito: pagaré / corrida).
        /// </summary>
        private static IxriZo.Core.Cajas.CreditoOtorgadoCalculo.Resultado ObtenerCreditoOtorgadoTurno(SqlConnection cnn, int tienda, int? caja, DateTime? fechaHoraInicioOperacion, bool ventasTieneHora, bool ventasTieneIdCaja, bool pagosTieneFecha, SqlTransaction trx = null, int? aperturaId = null)
        {
            var resultado = new IxriZo.Core.Cajas.CreditoOtorgadoCalculo.Resultado();
            try
            {
                bool pagosTieneMonto = ColumnaExiste("Pagos", "Monto");
                bool pagosTieneImporte = ColumnaExiste("Pagos", "Importe");
                // With neither amount column, the result comes back empty and no query runs.
                if (!pagosTieneMonto && !pagosTieneImporte) return resultado; // sin importe es imposible cerrar el total
                // When both columns exist, Monto wins and Importe covers only rows whose Monto is
                // null.
                string exprMontoPago = pagosTieneMonto && pagosTieneImporte ? "ISNULL(p.Monto, p.Importe)" : pagosTieneMonto ? "p.Monto" : "p.Importe";

                // Cobro de la VENTA que se fió: el pago lleva IdVenta, así que el vínculo es exacto.
                bool usaAperturaPago = aperturaId.HasValue && ColumnaExiste("Pagos", "AperturaId");
                bool ventasFechaEsInstante = ColumnaEsInstante(cnn, trx, "Ventas", "Fecha");
                var (idVentaFrontera, numMovsFrontera) = FronteraDelTurno(cnn, trx, aperturaId);
                var condCobroTurno = CondicionCobroEnTurno(pagosTieneFecha, ventasTieneHora, fechaHoraInicioOperacion.HasValue, false,
                    "p", "v", ventasFechaEsInstante, aperturaId.HasValue && ColumnaExiste("Ventas", "IdCorteCaja"),
                    idVentaFrontera.HasValue, numMovsFrontera.HasValue, usaAperturaPago, "@AperturaTurno");
                string condCajaVenta = ventasTieneIdCaja && caja.HasValue ? " AND v.IdCaja = @IdCajaCredito" : string.Empty;
                // Una venta mixta (parte crédito, parte efectivo) lleva DOS etiquetas de corte. El filtro de
                // abajo va a nivel de venta, así que la expresión debe quedarse con lo que SÍ se fió en el
                // turno. La parte en efectivo no se cuenta dos veces, porque entró por "cobrado en turno".
                var exprFormaCredito = ExprFormaDelCredito("v");

                // Criterio de la venta, igual que CondicionVentaEnTurno.
                string condFechaVenta = string.Empty;
                // Without a start time and without a boundary sale, there is no sale-date filter
                // at all, so every open sale of the store (and register) is read.
                if (fechaHoraInicioOperacion.HasValue || idVentaFrontera.HasValue)
                {
                    condFechaVenta = " AND " + CondicionVentaEnTurno(ventasTieneHora, ventasFechaEsInstante, "v", "@FechaHoraInicioOperacion",
                        false, aperturaId.HasValue && ColumnaExiste("Ventas", "IdCorteCaja"), "@AperturaTurno",
                        idVentaFrontera.HasValue, "@IdVentaFrontera");
                }

                // A sale stays only while Total minus what was collected in the shift is above
                // zero. Example: Total 500 with 200 paid in the shift leaves 300 owed; Total 500
                // with 500 paid drops out. Cancelled sales and sales from other stores are
                // excluded.
                string sql = $@"
SELECT x.IdVenta, x.Total, x.Cobrado, x.IdFormaCredito
FROM (
    SELECT v.IdVenta,
           ISNULL(v.Total, 0) AS Total,
           ISNULL((SELECT SUM(ISNULL({exprMontoPago}, 0))
                   FROM Pagos p
                   WHERE p.IdVenta = v.IdVenta
                     AND ISNULL(p.Tipo, 'Pago') = 'Pago'{condCobroTurno}), 0) AS Cobrado,
           {exprFormaCredito} AS IdFormaCredito
    FROM Ventas v
    WHERE ISNULL(v.Cancelada, 0) = 0
      AND v.IdTienda = @IdTiendaCredito{condCajaVenta}{condFechaVenta}
) x
WHERE x.Total - x.Cobrado > 0";
                using var cmd = new SqlCommand(sql, cnn, trx);
                cmd.Parameters.AddWithValue("@IdTiendaCredito", tienda);
                if (ventasTieneIdCaja && caja.HasValue) cmd.Parameters.AddWithValue("@IdCajaCredito", caja.Value);
                // The start instant is sent whole and also split into date and time, so conditions
                // work where Ventas stores Fecha and Hora separately.
                if (fechaHoraInicioOperacion.HasValue)
                {
                    cmd.Parameters.AddWithValue("@FechaHoraInicioOperacion", fechaHoraInicioOperacion.Value);
                    cmd.Parameters.AddWithValue("@FechaInicioOperacion", fechaHoraInicioOperacion.Value.Date);
                    cmd.Parameters.AddWithValue("@HoraInicioOperacion", fechaHoraInicioOperacion.Value.TimeOfDay);
                }
                if (aperturaId.HasValue) cmd.Parameters.AddWithValue("@AperturaTurno", aperturaId.Value);
                if (idVentaFrontera.HasValue) cmd.Parameters.AddWithValue("@IdVentaFrontera", idVentaFrontera.Value);

                var ventas = new List<IxriZo.Core.Cajas.CreditoOtorgadoCalculo.VentaTurno>();
                // El nombre del rubro sale del MISMO catálogo y de la MISMA regla que el resto del
                // pipeline, para que un crédito con forma específica no aparezca como rubro aparte.
                var (rubroCredito, rubroPorForma) = RubrosDeCredito(cnn, trx);
                using var reader = cmd.ExecuteReader();
                while (reader.Read())
                {
                    // A NULL form means the sale has no credit form. It is still sent with
                    // FormaPagoCredito null.
                    var formaId = reader["IdFormaCredito"] == DBNull.Value ? (int?)null : Convert.ToInt32(reader["IdFormaCredito"]);
                    ventas.Add(new IxriZo.Core.Cajas.CreditoOtorgadoCalculo.VentaTurno
                    {
                        IdVenta = Convert.ToInt32(reader["IdVenta"]),
                        Total = Convert.ToDecimal(reader["Total"]),
                        CobradoEnTurno = Convert.ToDecimal(reader["Cobrado"]),
                        IdFormaPagoCredito = formaId,
                        FormaPagoCredito = formaId.HasValue && rubroPorForma.TryGetValue(formaId.Value, out var nombreRubro) ? nombreRubro : null
                    });
                }

                // Grouping by rubro and the discard rules live in Calcular. Each discard is only
                // logged at debug level.
                var calculo = IxriZo.Core.Cajas.CreditoOtorgadoCalculo.Calcular(ventas, rubroCredito);
                foreach (var d in calculo.Descartes) AppLogger.Debug("[CajaService.CreditoOtorgado] " + d);
                return calculo;
            }
            catch (Exception ex)
            {
                AppLogger.Error("[CajaService.CreditoOtorgado] no se pudo leer lo fiado del turno " +
                    $"(tienda {tienda}, caja {caja?.ToString() ?? "-"}, apertura {aperturaId?.ToString() ?? "-"})", ex);
                // Any read failure becomes CorteDatosIncompletosException, so the closing never
                // goes ahead with credit silently set to zero.
                throw new CorteDatosIncompletosException("el crédito otorgado (lo fiado)", ex);
            }
        }

        /// <summary>
        /// Crédito otorgado del turno por el criterio de cobro de la venta.
        /// </summary>
        public static IxriZo.Core.Cajas.CreditoOtorgadoCalculo.Resultado CreditoOtorgadoDelTurno(SqlConnection cnn, int tienda, int? caja, DateTime? desde, int? aperturaId)
            => ObtenerCreditoOtorgadoTurno(cnn, tienda, caja, desde,
                ColumnaExiste("Ventas", "Hora"), ColumnaExiste("Ventas", "IdCaja"), ColumnaExiste("Pagos", "Fecha"),
                aperturaId: aperturaId);

        /// <summary>
        /// Nombre del rubro de crédito que usa el corte cuando ninguna forma lo declara. Público
        /// para que las vistas que arman desgloses ad hoc (vender/pagar crédito en días pasados)
        /// le pasen al calculo el nombre del rubro del pipeline y no una cadena suelta.
        /// </summary>
        public static string RubroCreditoDelCorte(SqlConnection cnn, SqlTransaction trx = null)
            => RubrosDeCredito(cnn, trx).rubro;

        /// <summary>
        /// Nombre del rubro de crédito y mapeo forma→rubro del catálogo VIGENTE.
        /// Delega la regla a RubrosCorteCalculo.RubroDelCredito.
        /// </summary>
        private static (string rubro, Dictionary<int, string> porForma) RubrosDeCredito(SqlConnection cnn, SqlTransaction trx)
        {
            var porForma = new Dictionary<int, string>();
            try
            {
                var formas = FormasPagoFlags.LeerCatalogo(cnn, trx);
                foreach (var f in formas)
                {
                    // Forms with blank names are left out of the map. Their credit sales end up
                    // with FormaPagoCredito null.
                    if (!string.IsNullOrWhiteSpace(f.Nombre)) porForma[f.Id] = f.Nombre.Trim();
                }
                var (rubro, idRubro, error) = IxriZo.Core.Cajas.RubrosCorteCalculo.RubroDelCredito(
                    formas.Select(f => new IxriZo.Core.Cajas.RubrosCorteCalculo.FormaCatalogo { Id = f.Id, Nombre = f.Nombre, Activo = f.Activo, EsEfectivo = f.EsEfectivo }),
                    formas.Where(f => f.CreditoClientes).Select(f => f.Id),
                    "Crédito");
                // A rubro-rule error is only logged, and the rubro it returned is still used.
                if (!string.IsNullOrEmpty(error)) AppLogger.Debug("[CajaService.RubrosDeCredito] " + error);
                return (rubro, porForma);
            }
            catch (Exception ex)
            {
                // A failed catalog read does not stop the closing. The literal "Crédito" is used,
                // and the form-to-rubro map stays empty, so no credit sale gets its own rubro.
                AppLogger.Debug("[CajaService.RubrosDeCredito] " + ex.Message);
                // Sin catálogo se usa el literal "Crédito" como rubro.
                return ("Crédito", porForma);
            }
        }

        /// <summary>
        /// SQL que devuelve el IdFormaPago de CRÉDITO de la venta <paramref name="aliasVenta"/>:
        /// Ventas.IdFormaPagoCredito y, si viene vacío, la forma de pago de la venta cuando lleva
        /// la marca CreditoClientes. Sin ninguna de esas columnas devuelve NULL.
        /// </summary>
        internal static string ExprFormaDelCredito(string aliasVenta)
        {
            bool tieneFormaCredito = ColumnaExiste("Ventas", "IdFormaPagoCredito");
            bool tieneFormaPago = ColumnaExiste("Ventas", "IdFormaPago") && ColumnaExiste("FormasPago", "CreditoClientes");
            string formaMarcada =
                "(SELECT TOP 1 fpc.IdFormaPago FROM dbo.FormasPago fpc\r\n" +
                "                     WHERE fpc.IdFormaPago = " + aliasVenta + ".IdFormaPago\r\n" +
                "                       AND ISNULL(fpc.CreditoClientes, 0) = 1)";
            // The explicit credit form wins. The sale's own payment method is used only if it
            // carries the CreditoClientes mark.
            if (tieneFormaCredito && tieneFormaPago)
                return $"COALESCE({aliasVenta}.IdFormaPagoCredito, {formaMarcada})";
            if (tieneFormaCredito)
                return $"{aliasVenta}.IdFormaPagoCredito";
            if (tieneFormaPago)
                return formaMarcada;
            // Typed as INT so the column keeps an integer type even when no form can be known.
            return "CAST(NULL AS INT)";
        }

        /// <summary>
        /// Suma el crédito otorgado de cada rubro tanto al TOTAL vendido de su fila como a la
        /// columna Crédito del desglose. Devuelve el monto total de crédito.
        /// </summary>
        private static decimal CompletarRubrosDelDesglose(DTable dt, SqlConnection cnn, IxriZo.Core.Cajas.CreditoOtorgadoCalculo.Resultado credito)
        {
            // With no table there is no total to return, so 0 comes back even when credit exists.
            if (dt == null) return 0m;
            if (!dt.Columns.Contains("Credito")) dt.Columns.Add("Credito", typeof(decimal));
            foreach (DataRow r in dt.Rows)
            {
                // Null credit cells become 0 so the additions below do not fail on DBNull.
                if (r["Credito"] == DBNull.Value) r["Credito"] = 0m;
            }

            List<FormasPagoFlags.Flags> formas;
            try { formas = FormasPagoFlags.LeerCatalogo(cnn); }
            catch (Exception ex) { AppLogger.Debug("[CajaService.CompletarRubros] catálogo: " + ex.Message); formas = new List<FormasPagoFlags.Flags>(); }

            decimal montoProyeccion = credito?.Credito ?? 0m;
            foreach (var rubro in credito?.PorForma ?? Enumerable.Empty<IxriZo.Core.Cajas.CreditoOtorgadoCalculo.RubroCredito>())
            {
                // Null or zero rubros are skipped. They add no row and no count.
                if (rubro == null || rubro.Credito == 0m) continue;
                // Rubros are matched to rows by name, ignoring case. A rubro with no row gets a
                // new row.
                var fila = dt.AsEnumerable().FirstOrDefault(r => string.Equals(r["FormaPago"]?.ToString(), rubro.FormaPago, StringComparison.OrdinalIgnoreCase));
                if (fila == null)
                {
                    fila = NuevaFilaDesglose(dt, rubro.FormaPago);
                    dt.Rows.Add(fila);
                }
                // Credit is added both to the row's sold Total and to its Credito column. Example:
                // Total 1000 plus 300 of credit becomes 1300, and Credito becomes 300.
                if (dt.Columns.Contains("Total"))
                    fila["Total"] = Convert.ToDecimal(fila["Total"]) + rubro.Credito;
                if (dt.Columns.Contains("NumPagos"))
                    fila["NumPagos"] = Convert.ToInt32(fila["NumPagos"]) + rubro.NumVentas;
                fila["Credito"] = Convert.ToDecimal(fila["Credito"]) + rubro.Credito;
            }
            // This returns the overall credit from the result, not the sum added to the rows, so
            // it can include forms skipped above.
            return montoProyeccion;
        }

        /// <summary>
        /// Catálogo ACTIVO de formas de pago de la tienda — la misma fuente que usan la Venta y
        /// el Corte nuevo, donde la marca EsEfectivo es editable. Antes el flujo y la pila de
        /// efectivo la decidían por nombre vía FormaPagoNegocio.EsEfectivo; por eso un alias del
        /// negocio que el nombre no reconoce se tomaba como tarjeta y aparecía con sobrante.
        /// </summary>
        internal static List<CorteCajaCalculo.FormaConfig> ObtenerCatalogoFormasPago(SqlConnection cnn, SqlTransaction trx = null)
        {
            return FormasPagoFlags.LeerCatalogo(cnn, trx)
                .Select(f => new CorteCajaCalculo.FormaConfig { Id = f.Id, Nombre = f.Nombre, EsEfectivo = f.EsEfectivo })
                .ToList();
        }

        /// <summary>
        /// Enriquece el desglose con los totales de retiros e incrementos por forma de pago.
        /// </summary>
        private static void EnriquecerDesgloseConMovimientos(DTable desglose, DTable movs)
        {
            if (desglose == null) return;

            if (!desglose.Columns.Contains("Retiros")) desglose.Columns.Add("Retiros", typeof(decimal));
            if (!desglose.Columns.Contains("Incrementos")) desglose.Columns.Add("Incrementos", typeof(decimal));
            if (!desglose.Columns.Contains("Cobranza")) desglose.Columns.Add("Cobranza", typeof(decimal));
            if (!desglose.Columns.Contains("Anticipos")) desglose.Columns.Add("Anticipos", typeof(decimal));
            if (!desglose.Columns.Contains("Monedero")) desglose.Columns.Add("Monedero", typeof(decimal));
            if (!desglose.Columns.Contains("TraspasosEnviados")) desglose.Columns.Add("TraspasosEnviados", typeof(decimal));
            if (!desglose.Columns.Contains("TraspasosRecibidos")) desglose.Columns.Add("TraspasosRecibidos", typeof(decimal));
            if (!desglose.Columns.Contains("Devuelto")) desglose.Columns.Add("Devuelto", typeof(decimal));

            // Every row is reset to zero first. This way, forms with no movements show 0 instead
            // of values left from an earlier pass.
            foreach (DataRow row in desglose.Rows)
            {
                row["Retiros"] = 0m;
                row["Incrementos"] = 0m;
                row["Cobranza"] = 0m;
                row["Anticipos"] = 0m;
                row["Monedero"] = 0m;
                row["TraspasosEnviados"] = 0m;
                row["TraspasosRecibidos"] = 0m;
                row["Devuelto"] = 0m;
            }

            // With no movements, the table keeps its new columns set to zero.
            if (movs == null) return;

            foreach (DataRow mov in movs.Rows)
            {
                // Movements with a blank form name are ignored.
                string formaPago = mov["FormaPago"]?.ToString() ?? "";
                if (string.IsNullOrWhiteSpace(formaPago)) continue;

                decimal retiros = Convert.ToDecimal(mov["Retiros"]);
                decimal incrementos = Convert.ToDecimal(mov["Incrementos"]);
                // Only these columns are optional in the movements table. Retiros, Incrementos and
                // Devuelto must exist.
                decimal cobranza = mov.Table.Columns.Contains("Cobranza") ? Convert.ToDecimal(mov["Cobranza"]) : 0m;
                decimal anticipos = mov.Table.Columns.Contains("Anticipos") ? Convert.ToDecimal(mov["Anticipos"]) : 0m;
                decimal monedero = mov.Table.Columns.Contains("Monedero") ? Convert.ToDecimal(mov["Monedero"]) : 0m;
                decimal traspasosEnviados = mov.Table.Columns.Contains("TraspasosEnviados") ? Convert.ToDecimal(mov["TraspasosEnviados"]) : 0m;
                decimal traspasosRecibidos = mov.Table.Columns.Contains("TraspasosRecibidos") ? Convert.ToDecimal(mov["TraspasosRecibidos"]) : 0m;
                decimal devueltos = Convert.ToDecimal(mov["Devuelto"]);
                // A form whose movements are all zero adds no row.
                if (retiros == 0m && incrementos == 0m && cobranza == 0m && anticipos == 0m && monedero == 0m && traspasosEnviados == 0m && traspasosRecibidos == 0m && devueltos == 0m) continue;

                DataRow? row = null;
                foreach (DataRow r in desglose.Rows)
                {
                    if (string.Equals(r["FormaPago"]?.ToString(), formaPago, StringComparison.OrdinalIgnoreCase))
                    {
                        row = r;
                        break;
                    }
                }

                if (row != null)
                {
                    // These values are assigned, not added. A second movement row with the same
                    // form name replaces the first one's values.
                    row["Retiros"] = retiros;
                    row["Incrementos"] = incrementos;
                    row["Cobranza"] = cobranza;
                    row["Anticipos"] = anticipos;
                    row["Monedero"] = monedero;
                    row["TraspasosEnviados"] = traspasosEnviados;
                    row["TraspasosRecibidos"] = traspasosRecibidos;
                    row["Devuelto"] = devueltos;
                }
                else
                {
                    var nuevaFila = NuevaFilaDesglose(desglose, formaPago);
                    // A new row takes EsEfectivo from the movement when both tables have the
                    // column and the value is not null.
                    if (desglose.Columns.Contains("EsEfectivo") && mov.Table.Columns.Contains("EsEfectivo") && mov["EsEfectivo"] != DBNull.Value)
                        nuevaFila["EsEfectivo"] = Convert.ToBoolean(mov["EsEfectivo"]);
                    nuevaFila["Retiros"] = retiros;
                    nuevaFila["Incrementos"] = incrementos;
                    nuevaFila["Cobranza"] = cobranza;
                    nuevaFila["Anticipos"] = anticipos;
                    nuevaFila["Monedero"] = monedero;
                    nuevaFila["TraspasosEnviados"] = traspasosEnviados;
                    nuevaFila["TraspasosRecibidos"] = traspasosRecibidos;
                    nuevaFila["Devuelto"] = devueltos;
                    desglose.Rows.Add(nuevaFila);
                }
            }
        }

        /// <summary>Solo en EFECTIVO, igual que la propuesta de cierre: los ingresos en tarjeta, qué
        /// fiado se cobró y los traspasos se liquidan contra su comprobante, no contra el cajón.</summary>
        private static (decimal totalRetiros, decimal totalIncrementos) ObtenerTotalesMovimientosDia(int tienda, int? idCaja = null)
        {
            using var cnn = IxriZo.Helpers.SqlConnectionFactory.OpenNew();
            // The window starts at the operation start of the store and register. No opening id is
            // given, so filtering is by time only.
            var fechaHoraInicio = ObtenerFechaHoraInicioOperacion(tienda, idCaja);
            return ObtenerTotalesMovimientosDia(cnn, null, tienda, idCaja, fechaHoraInicio, null);
        }

        private static (decimal totalRetiros, decimal totalIncrementos) ObtenerTotalesMovimientosDia(SqlConnection cnn, SqlTransaction trx, int tienda, int? idCaja, DateTime? fechaHoraInicio, int? aperturaConocida)
        {
            decimal totalRetiros = 0m;
            decimal totalIncrementos = 0m;
            string exprEfectivoFp = FormasPagoFlags.ExprEsEfectivo("fp");

            if (TablaExiste("movimientos_caja"))
            {
                try
                {
                    var porForma = ObtenerMovimientosPorForma(cnn, tienda, idCaja, trx, aperturaConocida);
                    foreach (DataRow r in porForma.Rows)
                    {
                        bool efectivo = r["EsEfectivo"] != DBNull.Value && Convert.ToBoolean(r["EsEfectivo"]);
                        if (!efectivo) continue;
                        // A cash row adds returns and sent transfers to withdrawals, and
                        // collections, advances, wallet and received transfers to deposits. Rows
                        // whose EsEfectivo is null or false never count, because only the drawer's
                        // cash is reconciled here.
                        totalRetiros += DecSeguro(r, "Retiros") + DecSeguro(r, "Devuelto") + DecSeguro(r, "TraspasosEnviados");
                        totalIncrementos += DecSeguro(r, "Incrementos") + DecSeguro(r, "Cobranza") + DecSeguro(r, "Anticipos") + DecSeguro(r, "Monedero");
                        totalIncrementos += DecSeguro(r, "TraspasosRecibidos");
                    }
                    return (totalRetiros, totalIncrementos);
                }
                catch (Exception exNuevo)
                {
                    // Any failure on the current table falls through to the legacy table. It
                    // throws only when that table is also missing, so a failed read never turns
                    // into silent zeros.
                    AppLogger.Warn("[CajaService] los movimientos del turno no se pudieron leer de movimientos_caja; se intenta el espejo legado MovimientosCaja. Motivo: " + exNuevo.Message);
                    if (!TablaExiste("MovimientosCaja"))
                        throw new CorteDatosIncompletosException("los retiros e incrementos", exNuevo);
                }
            }

            // Sin la tabla, o si falló, leer el espejo legado.
            if (!TablaExiste("MovimientosCaja")) return (0m, 0m);

            try
            {
                // Con forma asignada cuenta la marca de efectivo del catálogo; sin forma cuenta como
                // efectivo todo lo que no sea una devolución, y las devoluciones solo si su concepto
                // indica Efectivo.
                bool movsTieneForma = ColumnaExiste("MovimientosCaja", "IdFormaPago");
                string joinFP = movsTieneForma ? "LEFT JOIN FormasPago fp ON fp.IdFormaPago = m.IdFormaPago" : string.Empty;
                // Without a payment method, a movement counts as cash unless its concept starts
                // with 'Dev:'. A 'Dev:' movement counts only when its concept also contains
                // 'Efectivo'. Example: 'Dev: Tarjeta' is left out; 'Dev: Efectivo' counts.
                string esEfe  = "(m.Concepto LIKE 'Dev:%Efectivo%' OR m.Concepto NOT LIKE 'Dev:%')";
                string filtroEfectivo = movsTieneForma ? $"((m.IdFormaPago IS NOT NULL AND {exprEfectivoFp}) OR (m.IdFormaPago IS NULL AND {esEfe}))" : esEfe;

                string sqlMovs = $@"
                    SELECT
                        ISNULL(SUM(CASE WHEN m.Tipo IN ('Retiro','Devuelto') AND {filtroEfectivo} THEN m.Monto ELSE 0 END), 0) AS TotalRetiros,
                        ISNULL(SUM(CASE WHEN m.Tipo = 'Incremento' AND {filtroEfectivo} THEN m.Monto ELSE 0 END), 0) AS TotalIncrementos
                    FROM MovimientosCaja m {joinFP}
                    WHERE m.IdTienda = @IdTienda
                      {(idCaja.HasValue ? " AND m.IdCaja = @IdCaja" : string.Empty)}
                      {(fechaHoraInicio.HasValue ? " AND m.Fecha >= @FechaHoraInicio" : string.Empty)}";
                using var cmdMovs = new SqlCommand(sqlMovs, cnn, trx);
                cmdMovs.Parameters.AddWithValue("@IdTienda", tienda);
                if (idCaja.HasValue)
                    cmdMovs.Parameters.AddWithValue("@IdCaja", idCaja.Value);
                if (fechaHoraInicio.HasValue)
                    cmdMovs.Parameters.AddWithValue("@FechaHoraInicio", fechaHoraInicio.Value);

                using var rm = cmdMovs.ExecuteReader();
                // SUM with ISNULL always returns one row; with no matches both totals are 0.
                if (rm.Read())
                {
                    totalRetiros = Convert.ToDecimal(rm["TotalRetiros"]);
                    totalIncrementos = Convert.ToDecimal(rm["TotalIncrementos"]);
                }
            }
            catch (Exception ex) { AppLogger.Error($"[CajaService] los movimientos del turno no se pudieron leer de NINGUNA fuente (tienda {tienda}, caja {idCaja?.ToString() ?? "-"})", ex); throw new CorteDatosIncompletosException("los retiros e incrementos", ex); }
            return (totalRetiros, totalIncrementos);
        }

        internal static decimal EgresosComprasEfectivo(int idTienda, DateTime? desde, DateTime? hasta)
        {
            bool comprasTieneHora  = ColumnaExiste("Compras", "Hora");
            return ObtenerEgresosCompras(idTienda, desde, comprasTieneHora, hasta).Item1;
        }

    }
}
