using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Microsoft.Data.SqlClient;
using DevExpress.XtraReports.UI;
using IxriZo.Core.Cajas;
using IxriZo.Helpers;

namespace IxriZo.Cajas
{
    /// <summary>
    /// Reporte de corte de caja que lee DIRECTO de la base de datos.
    /// </summary>
    public sealed partial class CierreCajaReport : DevExpress.XtraReports.UI.XtraReport
    {
        /// <summary>
        /// Por cada rubro de crédito del resultado, SUMA su monto al COBRADO de la forma
        /// de pago del mismo nombre; si la forma no está en la lista, la agrega. Al final
        /// quita las formas que no tuvieron movimiento de ningún tipo.
        /// </summary>
        private static void AgregarRubrosDelCatalogo(
            List<CorteCajaCalculo.FormaMovto> formas,
            CreditoOtorgadoCalculo.Resultado credito)
        {
            // A null list is left untouched, and a null credit result adds nothing. The removal
            // pass below still runs in that second case.
            if (formas == null) return;
            foreach (CreditoOtorgadoCalculo.RubroCredito rubro in credito?.PorForma
                                                               ?? Enumerable.Empty<CreditoOtorgadoCalculo.RubroCredito>())
            {
                // Zero-credit rubros are skipped, so they never add a form line of their own.
                if (rubro == null || rubro.Credito == 0m) continue;

                CorteCajaCalculo.FormaMovto ya = formas.FirstOrDefault(
                    f => string.Equals(f.Nombre, rubro.FormaPago,
                                       StringComparison.OrdinalIgnoreCase));

                // Names are matched ignoring case, and the amount is added to whatever Cobrado
                // already held. It does not replace it.
                if (ya != null) ya.Cobrado += rubro.Credito;
                else formas.Add(new CorteCajaCalculo.FormaMovto
                {
                    Nombre   = rubro.FormaPago,
                    EsEfectivo = false,
                    Cobrado  = rubro.Credito
                });
            }

            // Deja sin línea SOLO a las formas sin movimiento de ningún tipo.
            formas.RemoveAll(f => !RubrosCorteCalculo.TuvoMovimiento(
                f.SaldoInicial,
                f.Cobrado, f.Cobranza, f.Incrementos, f.Retiros, f.Devuelto,
                f.Anticipos, f.Monedero, f.TraspasosEnviados, f.TraspasosRecibidos));
        }

        /// <summary>
        /// Tope de fecha de los cobros cuando el corte se acota a un rango de folios:
        /// cuentan los cobros sin fecha o fechados hasta el fin del periodo. Si Pagos no
        /// tiene columna Fecha o el periodo no es válido, no se agrega tope.
        /// </summary>
        private static string TopeDelCierre(bool pagosTieneFecha, DateTime desde, DateTime hasta)
        {
            // With hasta <= desde, for example an unset period where both are equal, no cap is
            // added. Every payment of the folio range then counts.
            if (!pagosTieneFecha || !(hasta > desde)) return string.Empty;
            return " AND (p.Fecha IS NULL OR p.Fecha <= @Hasta)";
        }

        /// <summary>
        /// Crédito otorgado del turno: lo vendido que aún no se cobra. Toma las ventas no
        /// canceladas del turno de la caja (o del rango de folios, cuando llega), les resta
        /// lo cobrado en Pagos y reparte el saldo por la forma de crédito de cada venta.
        /// Fail-soft: ante cualquier error regresa un resultado vacío.
        /// </summary>
        private static CreditoOtorgadoCalculo.Resultado ObtenerCreditoOtorgado(
            DateTime desde, DateTime hasta,
            int? idCaja = null, int? idTienda = null,
            string folioVtaIni = null, string folioVtaFin = null, int? idApertura = null)
        {
            var resultado = new CreditoOtorgadoCalculo.Resultado();
            try
            {
                using var conn = SqlConnectionFactory.OpenNew(nameof(ObtenerCreditoOtorgado));
                bool tieneMonto   = ColExisteRep(conn, "Pagos", "Monto");
                bool tieneImporte = ColExisteRep(conn, "Pagos", "Importe");
                if (!tieneMonto && !tieneImporte)
                    return resultado; // no se puede leer el importe cobrado; queda en 0 (fail-soft)

                // When Pagos has both columns, Monto is preferred and Importe is used only where
                // Monto is NULL.
                string exprPago = (tieneMonto && tieneImporte) ? "ISNULL(p.Monto, p.Importe)"
                                : tieneMonto ? "p.Monto" : "p.Importe";
                bool tieneFechaPago = ColExisteRep(conn, "Pagos", "Fecha");

                // Con rango de folios el crédito se calcula sobre exactamente las ventas de
                // ese rango, sin filtro de caja; sin folios, se acota por la caja/tienda.
                bool acotaPorFolio = !string.IsNullOrWhiteSpace(folioVtaIni)
                                  && !string.IsNullOrWhiteSpace(folioVtaFin);
                string filtroCaja = acotaPorFolio ? ""
                    : FiltroCaja(conn, "Ventas", "v", idCaja, idTienda);

                bool tieneHora = ColExisteRep(conn, "Ventas", "Hora");

                // Acotado de la venta: por rango de folios, o por el turno (desde y hasta).
                bool ventaTieneFecha = CajaService.ColumnaEsInstante(conn, null, "Ventas", "Fecha");
                // Without folios, the sale belongs to the shift: stamped with its apertura, or unstamped
                // and between the boundary sales saved when the shift opened and closed.
                var (fronteraIni, fronteraFin) = CajaService.FronteraDelTurno(conn, null, idApertura);
                bool ventasTieneCorte = idApertura.HasValue && ColExisteRep(conn, "Ventas", "IdCorteCaja");
                string filtroVentaTemporal = acotaPorFolio
                    ? " AND v.Folio BETWEEN @FolioIni AND @FolioFin"
                    : FiltroVentaDelTurno(tieneHora, ventaTieneFecha, ventasTieneCorte, fronteraIni.HasValue, fronteraFin.HasValue);

                // Cobros: con folios, tope por la fecha del abono; sin folios, por la fecha
                // del cobro (o la de la venta si el cobro no la tiene).
                string filtroCobroPorFecha = (acotaPorFolio || tieneFechaPago)
                    ? (acotaPorFolio
                        ? TopeDelCierre(tieneFechaPago, desde, hasta)
                        : " AND ISNULL(p.Fecha, v.Fecha) BETWEEN @Desde AND @Hasta")
                    : string.Empty;

                // Forma de crédito dueña de cada venta.
                string exprFormaRegla = CajaService.ExprFormaDelCredito("v");

                var sql = $@"
SELECT x.IdVenta, x.Total, x.Cobrado, x.IdFormaCredito
FROM (
    SELECT v.IdVenta,
           ISNULL(v.Total, 0) AS Total,
           ISNULL((SELECT SUM(ISNULL({exprPago}, 0))
                   FROM Pagos p
                   WHERE p.IdVenta = v.IdVenta
                     AND ISNULL(p.Tipo, 'Pago') = 'Pago'{filtroCobroPorFecha}), 0) AS Cobrado,
           {exprFormaRegla} AS IdFormaCredito
    FROM Ventas v
    WHERE ISNULL(v.Cancelada, 0) = 0{filtroVentaTemporal}{filtroCaja}
) x
WHERE x.Total - x.Cobrado > 0";
                using var cmd = new SqlCommand(sql, conn) { CommandTimeout = 30 };
                // @Desde and @Hasta are always sent, even in folio mode, because the cobro cap can
                // still reference @Hasta.
                cmd.Parameters.AddWithValue("@Desde", desde);
                cmd.Parameters.AddWithValue("@Hasta", hasta);
                AddParamsCaja(cmd, idCaja, idTienda);
                if (ventasTieneCorte) cmd.Parameters.AddWithValue("@AperturaTurno", idApertura!.Value);
                if (fronteraIni.HasValue) cmd.Parameters.AddWithValue("@IdVentaFrontera", fronteraIni.Value);
                if (fronteraFin.HasValue) cmd.Parameters.AddWithValue("@IdVentaFronteraFin", fronteraFin.Value);
                if (acotaPorFolio)
                {
                    cmd.Parameters.AddWithValue("@FolioIni", folioVtaIni);
                    cmd.Parameters.AddWithValue("@FolioFin", folioVtaFin);
                }

                var tickets = new List<CreditoOtorgadoCalculo.VentaTurno>();
                var nombresFormas = new Dictionary<int, string>();
                // A missing or failing catalog only costs the form names. Tickets keep their form
                // id with a null name, and the credit calculation still runs.
                try
                {
                    foreach (var f in FormasPagoFlags.Catalogo())
                        if (!string.IsNullOrWhiteSpace(f.Nombre)) nombresFormas[f.Id] = f.Nombre.Trim();
                }
                catch (Exception exCat)
                {
                    AppLogger.Debug("[CierreCajaReport.CreditoOtorgado] catálogo: " + exCat.Message);
                }

                using var r = cmd.ExecuteReader();
                while (r.Read())
                {
                    int? idFC = r["IdFormaCredito"] != DBNull.Value
                        ? Convert.ToInt32(r["IdFormaCredito"]) : (int?)null;
                    tickets.Add(new CreditoOtorgadoCalculo.VentaTurno
                    {
                        IdVenta               = Convert.ToInt32(r["IdVenta"]),
                        Total                 = ToDec(r["Total"]),
                        CobradoEnTurno        = ToDec(r["Cobrado"]),
                        IdFormaPagoCredito    = idFC,
                        FormaPagoCredito      = idFC.HasValue && nombresFormas.TryGetValue(idFC.Value, out var nf) ? nf : null,
                    });
                }
                return CreditoOtorgadoCalculo.Calcular(tickets, CajaService.RubroCreditoDelCorte(conn));
            }
            catch (Exception ex)
            {
                // Any error, connection and schema checks included, returns an empty result. The
                // report then shows no credit instead of failing.
                AppLogger.Debug("[CierreCajaReport.CreditoOtorgado] " + ex.Message);
                return resultado;
            }
        }

        /// <summary>
        /// Las ventas del turno (sin rango de folios), desde su inicio y hasta su fin: las selladas con la
        /// apertura (@AperturaTurno) y, sin sello, las que caen entre sus ventas frontera
        /// (@IdVentaFrontera, @IdVentaFronteraFin).
        /// </summary>
        internal static string FiltroVentaDelTurno(bool tieneHora, bool ventaTieneFecha, bool ventasTieneCorte,
                                                   bool hayFrontera, bool hayFronteraFin)
            => " AND " + CajaService.CondicionVentaEnTurno(tieneHora, ventaTieneFecha, "v",
                   "@Desde", esTope: false, ventasTieneCorte, "@AperturaTurno", hayFrontera, "@IdVentaFrontera")
             + " AND " + CajaService.CondicionVentaEnTurno(tieneHora, ventaTieneFecha, "v",
                   "@Hasta", esTope: true, ventasTieneCorte, "@AperturaTurno", hayFronteraFin, "@IdVentaFronteraFin");

        /// <summary>
        /// Filtro de periodo para las ventas del corte: por rango de FOLIOS (cuando el
        /// usuario eligió folio inicial y final) o por las fechas de operación.
        /// </summary>
        private string FiltroPeriodoVentas(bool tieneHora, string a)
            => FiltroPeriodoVentas(HayFolios ? _folioVtaIni : null,
                                   HayFolios ? _folioVtaFin : null, tieneHora, a);

        /// <summary>
        /// Filtro de periodo sobre la tabla con alias <paramref name="a"/>: por rango de
        /// folios si llegan ambos extremos; si no, por fecha (y hora, cuando la hay).
        /// </summary>
        internal static string FiltroPeriodoVentas(string folioIni, string folioFin, bool tieneHora, string a)
        {
            // Acotado por rango de folios, de un extremo a otro.
            if (!string.IsNullOrWhiteSpace(folioIni) && !string.IsNullOrWhiteSpace(folioFin))
                return $" AND {a}.Folio BETWEEN @fi AND @ff";
            // Sin hora: sólo por día de operación.
            if (!tieneHora)
                return $" AND {a}.Fecha BETWEEN CAST(@d AS date) AND CAST(@h AS date)";
            // Con hora: día más hora; las filas sin hora cuentan al inicio o al fin del día.
            string ini = $"({a}.Fecha > CAST(@d AS date) OR ({a}.Fecha = CAST(@d AS date) AND ISNULL({a}.Hora, CAST('00:00:00' AS time)) >= CAST(@d AS time)))";
            // Rows with no hour count as 00:00:00 at the start boundary and 23:59:59 at the end
            // boundary. So a NULL-hour sale on a boundary day is included at both ends.
            string fin = $"({a}.Fecha < CAST(@h AS date) OR ({a}.Fecha = CAST(@h AS date) AND ISNULL({a}.Hora, CAST('23:59:59' AS time)) <= CAST(@h AS time)))";
            return $" AND {ini} AND {fin}";
        }

        /// <summary>Hay rango de folios elegido (ambos extremos).</summary>
        private bool HayFolios => !string.IsNullOrWhiteSpace(_folioVtaIni)
                               && !string.IsNullOrWhiteSpace(_folioVtaFin);

        /// <summary>Empareja los parámetros del periodo con el filtro de arriba.</summary>
        private void AddParamsPeriodo(SqlCommand cmd, DateTime desde, DateTime hasta)
            => AddParamsPeriodo(cmd, HayFolios ? _folioVtaIni : null,
                                HayFolios ? _folioVtaFin : null, desde, hasta);

        /// <summary>Empareja los parámetros del periodo con el filtro.</summary>
        internal static void AddParamsPeriodo(SqlCommand cmd,
            string folioIni, string folioFin, DateTime desde, DateTime hasta)
        {
            // This must use the same folio test as FiltroPeriodoVentas. Otherwise the SQL would
            // refer to @fi/@ff or @d/@h with no value bound.
            if (!string.IsNullOrWhiteSpace(folioIni) && !string.IsNullOrWhiteSpace(folioFin))
            {
                cmd.Parameters.AddWithValue("@fi", folioIni);
                cmd.Parameters.AddWithValue("@ff", folioFin);
            }
            else
            {
                cmd.Parameters.AddWithValue("@d", desde);
                cmd.Parameters.AddWithValue("@h", hasta);
            }
        }

        /// <summary>
        /// Presupuestos (cotizaciones) sin convertir en venta. Fail-soft
        /// — si la tabla no existe o la consulta falla, regresa vacío y el resto del
        /// corte se imprime igual.
        /// </summary>
        private DataTable ObtenerCotizacionesPendientes(int? idTienda)
        {
            var tbl = new DataTable();
            try
            {
                using var conn = SqlConnectionFactory.OpenNew(nameof(ObtenerCotizacionesPendientes));
                if (!ObjectIdExiste(conn, "Cotizaciones")) return tbl;
                bool tVig = ColExisteRep(conn, "Cotizaciones", "Vendida");
                bool tEst = ColExisteRep(conn, "Cotizaciones", "Estado");
                if (!tVig && !tEst) return tbl;

                var preds = new List<string>();
                if (tVig) preds.Add("ISNULL(Vendida, 0) = 0");
                if (tEst) preds.Add("ISNULL(Estado, 'Vigente') <> 'Convertida'");
                // Rows with no IdTienda are treated as belonging to the requested store.
                string fTienda = idTienda.HasValue && ColExisteRep(conn, "Cotizaciones", "IdTienda")
                    ? " AND ISNULL(IdTienda, @IdT) = @IdT" : string.Empty;
                // Se muestra el Folio; si la tabla no lo tiene, el id.
                string colFolio = ColExisteRep(conn, "Cotizaciones", "Folio") ? "Folio" : "IdCotizacion";

                using var cmd = new SqlCommand(
                    $@"SELECT TOP 50 Folio = CAST([{colFolio}] AS nvarchar(40)), Total = ISNULL(Total, 0)
                       FROM dbo.Cotizaciones
                       WHERE {string.Join(" AND ", preds)}{fTienda}
                       ORDER BY [{colFolio}]", conn) { CommandTimeout = 15 };
                // @IdT is bound only when the store filter was added. Otherwise the parameter
                // would be unused.
                if (fTienda.Length > 0) cmd.Parameters.AddWithValue("@IdT", idTienda!.Value);
                using var da = new SqlDataAdapter(cmd);
                da.Fill(tbl);
            }
            catch (Exception ex)
            {
                AppLogger.Warn("[CierreCajaReport.CotizPend] la sección no se pudo leer: " + ex.Message);
            }
            return tbl;
        }

        /// <summary>
        /// Operaciones del turno en ORDEN DE HORA: las ventas no canceladas del periodo
        /// y, como filas negativas, las devoluciones del mismo periodo.
        /// </summary>
        /// <param name="formaPagoIlegible">
        /// Se pone en <b>true</b> si la lectura de la forma de pago FALLÓ; las operaciones
        /// se devuelven igual, sin esa forma de pago.
        /// </param>
        private List<OperacionCorte> ObtenerOperaciones(DateTime desde, DateTime hasta,
            int? idCaja, int? idTienda, bool conFormaPago, out bool formaPagoIlegible)
        {
            formaPagoIlegible = false;
            var lista = new List<OperacionCorte>();
            try
            {
                using var conn = SqlConnectionFactory.OpenNew(nameof(ObtenerOperaciones));
                if (!ObjectIdExiste(conn, "Ventas")) return lista;
                string filtroCaja = FiltroCaja(conn, "Ventas", "v", idCaja, idTienda);
                bool tieneHora   = ColExisteRep(conn, "Ventas", "Hora");
                bool tieneCancel = ColExisteRep(conn, "Ventas", "Cancelada");
                string colHora   = tieneHora
                    ? "CONVERT(varchar(5), ISNULL(v.Hora, CAST('00:00:00' AS time)), 108)" : "''";
                string colForma  = conFormaPago
                    ? ", IdVenta = v.IdVenta, IdFormaCredito = " + CajaService.ExprFormaDelCredito("v")
                    : string.Empty;

                // Ix points at the row just added to lista, so the payment form can be filled in
                // later from a single batch query instead of one query per sale.
                var pendientes = new List<(int IdVenta, int? IdForCred, int Ix)>();
                using (var cmd = new SqlCommand($@"
SELECT Hora = {colHora}, Folio = ISNULL(v.Folio,''), Total = ISNULL(v.Total,0){colForma}
FROM dbo.Ventas v
WHERE 1 = 1{FiltroPeriodoVentas(tieneHora, "v")}{(tieneCancel ? " AND ISNULL(v.Cancelada,0) = 0" : "")}{filtroCaja}
ORDER BY v.Fecha, v.IdVenta", conn))
                {
                    AddParamsPeriodo(cmd, desde, hasta);
                    AddParamsCaja(cmd, idCaja, idTienda);
                    using var r = cmd.ExecuteReader();
                    while (r.Read())
                    {
                        lista.Add(new OperacionCorte(
                            r["Hora"]?.ToString() ?? "", r["Folio"]?.ToString() ?? "",
                            Convert.ToDecimal(r["Total"]), EsDevolucion: false, ""));
                        if (conFormaPago)
                            pendientes.Add((Convert.ToInt32(r["IdVenta"]),
                                r["IdFormaCredito"] != DBNull.Value ? Convert.ToInt32(r["IdFormaCredito"])
                                                                    : (int?)null,
                                lista.Count - 1));
                    }
                }

                // La forma de pago se lee aparte, en una sola consulta de cobros; si falla,
                // las ventas quedan sin forma de pago y el corte se imprime completo.
                if (conFormaPago && pendientes.Count > 0)
                {
                    try
                    {
                        var esquema = SondearFormaPagoDoc(conn);
                        Func<int, string> clave = ClaveDesde(LeerClavesFormaPagoDoc(conn, null, esquema));
                        int? formaCredito = FormaCreditoPorOmision(conn, null);

                        var cobros = new Dictionary<int, List<IxriZo.Core.Cajas.FormaPagoDocumento.Cobro>>();
                        if (esquema.HayPagos)
                        {
                            using var cmdC = new SqlCommand(
                                SqlCobrosFormaPagoDoc(esquema, FiltroPeriodoVentas(tieneHora, "v"), filtroCaja,
                                    TopePagosFormaPagoDoc(HayFolios, esquema.PagosFecha, desde, hasta)), conn)
                                { CommandTimeout = 30 };
                            AddParamsPeriodo(cmdC, desde, hasta);
                            // The cobros query gets both the period parameters (@fi/@ff or @d/@h)
                            // and @Desde/@Hasta. The text it receives can use either set,
                            // depending on whether folios are chosen and whether Pagos has a date.
                            cmdC.Parameters.AddWithValue("@Desde", desde);
                            cmdC.Parameters.AddWithValue("@Hasta", hasta);
                            AddParamsCaja(cmdC, idCaja, idTienda);
                            cobros = LeerCobrosPorDocumento(cmdC);
                        }

                        foreach (var d in pendientes)
                        {
                            cobros.TryGetValue(d.IdVenta, out var cobrosVenta);
                            decimal totalVenta = lista[d.Ix].Total;
                            string texto = IxriZo.Core.Cajas.FormaPagoDocumento.Texto(
                                cobrosVenta, totalVenta, true,
                                d.IdForCred ?? formaCredito, clave);
                            // OperacionCorte is a record, so the row is replaced through its
                            // stored index rather than edited in place. Ix was taken as
                            // lista.Count - 1 while reading, so the list must not be reordered
                            // before this loop.
                            lista[d.Ix] = lista[d.Ix] with { FormaPago = texto };
                        }
                    }
                    catch (Exception exP)
                    {
                        // A failure here only marks the payment form as unreadable. The sales
                        // already in the list are kept, and the refund section still runs.
                        formaPagoIlegible = true;
                        AppLogger.Warn(
                            "[CierreCajaReport.Operaciones] la forma de pago de las ventas no se pudo leer: "
                            + exP.Message);
                    }
                }
            }
            catch (Exception ex)
            {
                AppLogger.Warn("[CierreCajaReport.Operaciones] la sección no se pudo leer: " + ex.Message);
            }

            // Devoluciones del turno: se agregan como filas NEGATIVAS.
            try
            {
                using var conn = SqlConnectionFactory.OpenNew(nameof(ObtenerOperaciones));
                // These early returns give back the sales gathered so far, unsorted. They skip the
                // OrderBy at the end of the method.
                if (!ObjectIdExiste(conn, "movimientos_inventario")) return lista;
                if (!ColExisteRep(conn, "movimientos_inventario", "precio_venta")) return lista;

                // El esquema del documento se sondea una vez, antes de leer las devoluciones.
                var esquemaDoc = conFormaPago ? SondearFormaPagoDoc(conn) : null;
                bool conDoc = esquemaDoc is { MovInvDocumento: true };

                // Rows are grouped by minute and folio, so one row can merge several movements.
                // MAX picks one id_documento to stand for the whole group.
                string colDoc = conDoc ? ", IdVenta = MAX(ma.id_documento)" : string.Empty;
                var devPendientes = new List<(int IdVenta, int Ix)>();
                using (var cmdD = new SqlCommand($@"
SELECT Hora  = CONVERT(varchar(5), ma.fecha, 108),
       Folio = ISNULL(CAST(ma.folio AS nvarchar(40)), ''),
       Total = ISNULL(SUM(ma.cantidad * ISNULL(ma.precio_venta,0)), 0){colDoc}
FROM dbo.movimientos_inventario ma
WHERE ma.tipo_movimiento = 'D'
  AND ISNULL(ma.origen_documento,'') = 'Devolucion'
  AND ma.fecha BETWEEN @d AND @h{CorteAgrupadorSql.FiltroCajaLibro(conn, "ma", idCaja, idTienda)}
GROUP BY CONVERT(varchar(5), ma.fecha, 108), ISNULL(CAST(ma.folio AS nvarchar(40)), '')
ORDER BY 1", conn))
                {
                    cmdD.Parameters.AddWithValue("@d", desde);
                    cmdD.Parameters.AddWithValue("@h", hasta);
                    AddParamsCaja(cmdD, idCaja, idTienda);
                    using var rd = cmdD.ExecuteReader();
                    while (rd.Read())
                    {
                        lista.Add(new OperacionCorte(
                            rd["Hora"]?.ToString() ?? "", rd["Folio"]?.ToString() ?? "",
                            -Math.Abs(Convert.ToDecimal(rd["Total"])), EsDevolucion: true, ""));
                        if (conDoc && rd["IdVenta"] != DBNull.Value)
                            devPendientes.Add((Convert.ToInt32(rd["IdVenta"]), lista.Count - 1));
                    }
                }

                // Reintegros de las devoluciones, en una sola lectura: sólo cuando hay
                // pendientes y los movimientos de caja llevan documento.
                if (esquemaDoc is { MovCajaDocumento: true } && devPendientes.Count > 0)
                {
                    try
                    {
                        Func<int, string> clave = ClaveDesde(LeerClavesFormaPagoDoc(conn, null, esquemaDoc));
                        using var cmdR = new SqlCommand { Connection = conn, CommandTimeout = 30 };
                        cmdR.CommandText = SqlReintegrosFormaPagoDoc(esquemaDoc, cmdR, devPendientes.Select(d => d.IdVenta).ToList(),
                                idCaja.HasValue);
                        cmdR.Parameters.AddWithValue("@OrigenDev", "Devolucion");
                        cmdR.Parameters.AddWithValue("@d", desde);
                        cmdR.Parameters.AddWithValue("@h", hasta);
                        AddParamsCaja(cmdR, idCaja, idTienda);
                        var cobros = LeerCobrosPorDocumento(cmdR);

                        foreach (var d in devPendientes)
                        {
                            cobros.TryGetValue(d.IdVenta, out var cobrosVenta);
                            decimal totalVenta = lista[d.Ix].Total;
                            string texto = IxriZo.Core.Cajas.FormaPagoDocumento.Texto(
                                cobrosVenta, totalVenta, false, null, clave);
                            lista[d.Ix] = lista[d.Ix] with { FormaPago = texto };
                        }
                    }
                    catch (Exception exP)
                    {
                        formaPagoIlegible = true;
                        AppLogger.Warn(
                            "[CierreCajaReport.OperacionesDev] la forma de pago de las devoluciones no se pudo leer: "
                            + exP.Message);
                    }
                }
            }
            catch (Exception ex)
            {
                AppLogger.Warn("[CierreCajaReport.OperacionesDev] la sección no se pudo leer: " + ex.Message);
            }
            // The merged list is sorted by the "HH:mm" text, so sales and refunds interleave by
            // time of day only. A stable sort keeps sales ahead of refunds at the same minute, and
            // rows without an hour ("" or "00:00") sort first.
            return lista.OrderBy(o => o.Hora).ToList();
        }
    }
}
